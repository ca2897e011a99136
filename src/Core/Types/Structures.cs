/*
 * Two result holders used across threads. QueryResult carries the outcome of a query, with its
 * success flag, error text, result text and InetWorker. AsyncResult lets one thread block in Wait
 * until another thread reports Success or Error, or until a timeout passes.
 */
using System.Threading;
using BrireNex.Core.Classes;
namespace BrireNex.Core.Types
{
    /// <summary>
    /// The success flag starts false and the error starts empty; result and inetWorker start null
    /// until the caller fills them.
    /// </summary>
    public class QueryResult
    {
        public bool bSuccess;
        public string error = string.Empty;
        public string result;
        public InetWorker inetWorker;

        public QueryResult()
        {
            bSuccess = false;
            error = string.Empty;
        }
    }

	public class AsyncResult
	{
		public object data;		
		private ManualResetEvent eventWait;
		private bool result;		
		private string errorMessage;
		
		public string ErrorDescription{ get{ return errorMessage;} }
		public bool IsSuccess{ get{ return result; } }
		
		public AsyncResult():this( null )
		{}
		
		public AsyncResult(object o)
		{
			// The event starts unsignaled, so Wait blocks until Set, Success or Error is called.
			eventWait = new ManualResetEvent( false );
			this.data = o;
		}
		
		public bool Wait( int nSeconds )
		{ 
			// Converts seconds to milliseconds for WaitOne; 30 becomes 30000. On timeout it
			// records the timeout message through Error, which also sets the event. The return
			// value is true only if Success was called.
			if( !eventWait.WaitOne(nSeconds * 1000 ) ) Error( "Timeout occured." );
			return IsSuccess;
		}
		
		public void Set()
		{
			eventWait.Set();
		}
		
		public void Reset()
		{
			eventWait.Reset();
			result = false;
		}
		
		public void Success()
		{	
			// Sets the flag before signaling, so a thread woken in Wait reads IsSuccess as true.
			result = true;
			eventWait.Set();
		}
		
		public void Error( string error)
		{
			// Stores the message and signals without touching the success flag, so Wait returns
			// false unless Success was called earlier.
			errorMessage = error;
			Set(); 
		}
	}
}
