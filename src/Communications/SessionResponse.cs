/*
 * Holds one session ID, which stays 0 until a value is assigned.
 */
namespace RestApi20.Communications
{
    internal class SessionResponse
    {
        public long sessionId { get; set; } = 0;
    }
}
