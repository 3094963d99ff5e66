using RestApi20.DataTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace RestApi20.Communications
{
    /// <summary>
    /// Reads the order transactions property by property. Mono's JavaScriptSerializer sets a
    /// member only when the first member of that name, in any case, is a property, so without
    /// this the instrument, accountID, time, price and pl fields, which share their names with
    /// the IOrderProperties methods, stay unset.
    /// </summary>
    internal class OrderTransactionConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return (typeof(OrderTransactionSpecifier).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(OrderTransactionSpecifier)) && !t.IsAbstract));
            }
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            object obj = Activator.CreateInstance(type);
            foreach (KeyValuePair<string, object> kv in dictionary)
            {
                PropertyInfo prop = type.GetProperty(kv.Key, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                if (null != prop && prop.CanWrite)
                {
                    prop.SetValue(obj, serializer.ConvertToType(kv.Value, prop.PropertyType), null);
                }
            }
            return (obj);
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
