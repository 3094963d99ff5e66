/*
 * Tracks asynchronous HTTP requests made through HttpWebRequest. RequestState owns one request,
 * its response and stream, a read buffer and status flags. Start begins the call with the state
 * itself as the async state, IsTimeouted compares elapsed time against the request's Timeout, and
 * Stop tears everything down and marks the state completed. Subclasses add per-use fields such as
 * callbacks, history ranges or an account ID. AccountDetailsState groups three AccountState
 * requests for one account and counts as complete once every part whose callback is set has
 * completed.
 */
using RestApi20.DataTypes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RestApi20
{
    // State object for reading client data asynchronously 
    public class RequestState
    {
        /// <summary>
        /// A 1 MiB read buffer, allocated anew by each Start and dropped by Stop.
        /// </summary>
        public const int BUFFER_SIZE = 1048576;

        public StringBuilder requestData;   // Client request.
        
        public byte[] bufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream responseStream;
        public String symbol;
        public int count;
        /// <summary>
        /// InProcess and completed together gate IsTimeouted: only a started request that is still
        /// in process and not completed can time out.
        /// </summary>
        public bool InProcess;
        public bool completed;
        public String request_str;
        public DateTime dtStart;
        public String prev_str;
        
        private volatile bool disposed = false;

        // Default constructor
        public RequestState()
        {
            bufferRead = null;
            requestData = new StringBuilder(String.Empty);
            request = null;
            responseStream = null;
            symbol = "";
            request_str = "";
            count = 0;
            completed = false;
            InProcess = false;
            prev_str = "";
        }

        /// <summary>
        /// Keys a request by its symbol plus a trailing semicolon: symbol "ABC" gives "ABC;", and a
        /// new state with an empty symbol gives just ";".
        /// </summary>
        public String GetKey()
        {
            return (this.symbol + ";");
        }
        
        /// <summary>
        /// BeginGetResponse does not enforce HttpWebRequest.Timeout, so the elapsed time is checked
        /// here. With Timeout 30000 ms and dtStart 12:00:00 UTC, a check at 12:00:31 returns true.
        /// </summary>
        public bool IsTimeouted()
        {
            if (null != request && InProcess && !completed)
            {
                DateTime now = System.DateTime.UtcNow;
                // A dtStart later than now, as after the clock is set back, also counts as timed
                // out.
                if (dtStart.AddMilliseconds(request.Timeout) < now || dtStart > now) return (true);
            }
            return (false);
        }

        public bool IsCompleted()
        {
            return (completed);
        }

        /// <summary>
        /// Returns true only when there was a request and its Abort call did not throw; a throwing
        /// Abort marks the state completed and returns false. Unlike Stop, it leaves the response,
        /// the stream and InProcess as they are.
        /// </summary>
        public bool Abort()
        {
            bool bstop = false;
            try
            {
                if (null != request)
                {
                    request.Abort();
                    bstop = true;
                }
            }
            catch (WebException)
            {
                completed = true;
            }
            catch (Exception)
            {
                completed = true;
            }
            return (bstop);
        }

        /// <summary>
        /// Returns false without touching err when there is no request. The state passes itself to
        /// BeginGetResponse, so the callback receives this instance with its buffer already
        /// allocated.
        /// </summary>
        public bool Start(AsyncCallback callback, ref string err)
        {
            bool bres = false;

            try
            {
                if (null != request)
                {
                    Rest20.Log("CurConn> " + request.ServicePoint.CurrentConnections + " Uri= " + request.Address);
                    completed = false;
                    bufferRead = new byte[BUFFER_SIZE];
                    // dtStart and InProcess are set only after BeginGetResponse returns, and only
                    // from then on can IsTimeouted report a timeout.
                    request.BeginGetResponse(callback, this);
                    dtStart = DateTime.UtcNow;
                    InProcess = true;
                    bres = true;
                }
            }
            catch (WebException e)
            {
                // A failure to begin marks the state completed and puts the message in err; for a
                // WebException, the text from Rest20.GetWebErrorText is appended.
                completed = true;
                err = e.Message + ", " + RestApi20.Rest20.GetWebErrorText(e);
            }
            catch (Exception e)
            {
                completed = true;
                err = e.Message;
            }
            return (bres);
        }

        /// <summary>
        /// Tears down in this order: abort the request, close the stream and then the response,
        /// clear the request data and buffer, log the connection count and drop the request. An
        /// exception skips the remaining steps but is swallowed, and the reset below still runs, so
        /// Stop always returns true and leaves the state completed and not in process.
        /// </summary>
        public bool Stop()
        {
            try
            {
                if (null != request)
                {
                    request.Abort();
                }
                if (null != responseStream)
                {
                    responseStream.Close();
                    responseStream = null;
                }
                if (null != response)
                {
                    response.Close();
                }
                requestData.Remove(0, requestData.Length);
                bufferRead = null;
                if (null != request)
                {
                    Rest20.Log("CurrConn< " + request.ServicePoint.CurrentConnections + " Uri= " + request.Address);
                }

                request = null;
            }
            catch (Exception)
            {
            }
            // Resetting dtStart to its default and clearing InProcess keeps IsTimeouted false for
            // this state until the next Start.
            dtStart = new DateTime();
            InProcess = false;
            completed = true;
            return (true);
        }


    } // End of RequestState

    /// <summary>
    /// Adds price and heartbeat callbacks, both null until they are set.
    /// </summary>
    public class RatesRequestState : RequestState
    {
        public PriceCallback callback;
        public HeartbeatCallback hbit_callback;

        public RatesRequestState()
        {
            callback = null;
            hbit_callback = null;
        }
    }
    /// <summary>
    /// Adds the parameters of one candle-history query and its callback; id starts at -1 and both
    /// alignment values start at 0.
    /// </summary>
    public class HistoryRequestState : RequestState
    {
        public int id;
        public DateTime start, end;
        public String  granularity;
        public String  candle_fmt;
        public int dailyAlignment, alignmentTimezone;
        public HistoryCallback callback;

        // Constructor.
        public HistoryRequestState()
        {
            id = -1;
            callback = null;
            dailyAlignment = 0;
            alignmentTimezone = 0;
        }
    }
    /// <summary>
    /// Adds the account number and the transaction and heartbeat callbacks of one listener; the
    /// constructor leaves both callbacks null.
    /// </summary>
    public class OrdersListenerState : RequestState
    {
        public int account_id;
        public TransactionCallback trans_callback;
        public HeartbeatCallback hbit_callback;

        public OrdersListenerState(int account)
        {
            account_id = account;
        }
    }
    /// <summary>
    /// A plain request state tagged with the account ID string it serves.
    /// </summary>
    public class AccountState : RequestState
    {
        public String id;

        public AccountState(String _id)
        {
            id = _id;
        }
    }
    /// <summary>
    /// The three parts of one account update: details, positions and transactions since trans_id.
    /// A part is needed when its callback is given; a part that is not needed counts as completed.
    /// </summary>
    public class AccountDetailsState
    {
        public String id;
        public long trans_id;
        public bool completed;
        public AccountCallbacks account_callbacks;
        public AccountState account_details_state;
        public AccountState account_positions_state;
        public AccountState account_transactions_state;

        /// <summary>
        /// Each of the three parts gets its own AccountState for the same account; passing true for
        /// _completed makes IsCompleted return true at once, whatever state the parts are in.
        /// </summary>
        public AccountDetailsState(String _id, long _trans_id, bool _completed, AccountCallbacks _account_callbacks)
        {
            id = _id;
            trans_id = _trans_id;
            completed = _completed;
            account_callbacks = _account_callbacks;
            account_details_state = new AccountState(_id);
            account_positions_state = new AccountState(_id);
            account_transactions_state = new AccountState(_id);
        }

        public String AccountID()
        {
            return (id);
        }
        public bool IsNeedDetails()
        {
            return (null != account_callbacks && null != account_callbacks.account_details_callback);
        }
        public bool IsNeedPositions()
        {
            return (null != account_callbacks && null != account_callbacks.account_positions_callback);
        }
        public bool IsNeedTransactions()
        {
            return (null != account_callbacks && null != account_callbacks.account_transactions_callback);
        }
        /// <summary>
        /// Any one part running past its request Timeout times out the whole update; parts that
        /// were never started cannot time out, because they are not in process.
        /// </summary>
        public bool IsTimeouted()
        {
            return (account_details_state.IsTimeouted() || account_positions_state.IsTimeouted() || account_transactions_state.IsTimeouted());
        }
        /// <summary>
        /// For example, with only the positions callback set, the update is complete as soon as the
        /// positions state completes, even though the details and transactions states never ran.
        /// </summary>
        public bool IsCompleted()
        {
            if (completed) return (true);
            if (IsNeedDetails() && !account_details_state.IsCompleted()) return (false);
            if (IsNeedPositions() && !account_positions_state.IsCompleted()) return (false);
            if (IsNeedTransactions() && !account_transactions_state.IsCompleted()) return (false);
            return (true);
        }
        /// <summary>
        /// Stops all three parts, needed or not; each part ends completed, so IsCompleted returns
        /// true afterwards.
        /// </summary>
        public bool Stop()
        {
            account_details_state.Stop();
            account_positions_state.Stop();
            account_transactions_state.Stop();
            return (true);
        }
    }
    /// <summary>
    /// With all three callbacks null, no part is needed and AccountDetailsState.IsCompleted returns
    /// true straight away.
    /// </summary>
    public class AccountCallbacks
    {
        public AccountDetailsCallback account_details_callback;
        public AccountPositionsCallback account_positions_callback;
        public AccountTransactionsCallback account_transactions_callback;

        public AccountCallbacks()
        {
            account_details_callback = null;
            account_positions_callback = null;
            account_transactions_callback = null;
        }
    }

}
