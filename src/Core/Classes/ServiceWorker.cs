using System;
using System.Text;
using System.Windows;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using Newtonsoft.Json;
using BrireNex;
using BrireNex.Models;
using BrireNex.SSCCore;
using BrireNex.SSCCore.Types;
using BrireNex.Core.Types;
using Newtonsoft.Json.Linq;

namespace BrireNex.Core.Classes
{
  /// <summary>
  /// Worker class implements operations with Escort service.
  /// </summary>
  public class ServiceWorker
  {
    /// <summary>
    /// Lazily created singleton; DefaultInstance has no locking, so the first call should come from
    /// a single thread or two workers can be created.
    /// </summary>
    private static ServiceWorker instance = null;
    
    private string username = string.Empty;
    private string password = string.Empty;
    private string ssid     = string.Empty;

    private ServiceWorker()
    {
    }

    /// <summary>
    /// Returns the single worker instance.
    /// </summary>
    /// <returns>Worker instance.</returns>
    public static ServiceWorker DefaultInstance()
    {
      if (instance == null)
      {
        instance = new ServiceWorker();
      }
      return instance;
    }

    /// <summary>
    /// Declares proxy request complete event handler.
    /// </summary>
    /// <param name="result">Result of query.</param>
    public delegate void ObtainResult(ProxyObtainQuery result);
    /// <summary>
    /// Declares proxy list operation complete event handler.
    /// </summary>
    /// <param name="result">Request result.</param>
    public delegate void ProxyLoadListEnd(ProxyListLoadQuery result);
    /// <summary>
    /// Declares begin of list operation event handler.
    /// This event occures then service begin to send records list.
    /// </summary>
    /// <param name="result">Current operation result.</param>
    /// <param name="rows_count">Rows in indoming list.</param>
    public delegate void ProxyLoadListBegin(ProxyListLoadQuery result, int rows_count);
    /// <summary>
    /// lease parsed in indoming list new proxy record.
    /// </summary>
    /// <param name="result">Query result.</param>
    /// <param name="line">Indomin line.</param>
    public delegate void ProxyLoadListParseLine(ProxyListLoadQuery result, string line);
    /// <summary>
    /// Declares proxy DNBL check event handler.
    /// </summary>
    /// <param name="result">Check result.</param>
    public delegate void ProxyDNBLCheck(ProxyDNBLCheckQuery result);
    /// <summary>
    /// Declares public worker result event handler.
    /// </summary>
    /// <param name="result">Result of query.</param>
    public delegate void WorkerResult(string result);
    /// <summary>
    /// Declare obtain session complete event handler
    /// </summary>
    /// <param name="result"></param>
    public delegate void SessionObtainResult(ProxyObtainSessionQuery result);

    /// <summary>
    /// Worker query result.
    /// </summary>
    public class WorkerQuery : QueryResult
    {
      /// <summary>
      /// Collects every response line of a generic GET query; the joined text is what
      /// OnQueryComplete receives on success.
      /// </summary>
      private StringBuilder buffer;
      public WorkerResult OnQueryComplete;
      public string BufferResult()
      {
        return buffer.ToString();
      }
      public void OnLineReaded(string line)
      {
        buffer.AppendLine(line);
      }
      public WorkerQuery(WorkerResult end_callback)
      {
        buffer = new StringBuilder();
        OnQueryComplete = end_callback;
      }
    }

    /// <summary>
    /// Obtain proxy session query result.
    /// </summary>
    public class ProxyObtainSessionQuery : QueryResult
    {
      public uint nProxyId;
      public SessionObtainResult OnObtainEnd;
      public string sRedirectServerIP;
      public int nRedirectServerPort;
      public int nNewSession;
      /// <summary>
      /// Buffer size for reason client and target socket
      /// </summary>
      public int ConnectionBufferSize;
      public ProxyObtainSessionQuery(UInt32 proxyID, string redirectIP, int redirectPort, SessionObtainResult end_callback)
      {
        nProxyId = proxyID;
        sRedirectServerIP = redirectIP;
        nRedirectServerPort = redirectPort;
        OnObtainEnd = end_callback;
        // Default relay buffer size, sent to the server as bfz; a third field in the session
        // answer replaces it.
        ConnectionBufferSize = 49152;
      }
    }

    /// <summary>
    /// Proxy adding query result.
    /// </summary>
    public class ProxyObtainQuery : QueryResult
    {
      public ProxyRecordBase proxyRecord;
      public ObtainResult OnObtainEnd;
      public bool isAccountActive = false;
      public int EarringsExpired = 0;
      public int SocksTodayGeted = 0;
      public string RedirectServerIP;
      public int RedirectServerPort = 0;
      public int SocksLeft = 0;
      /// <summary>
      /// Buffer size for reason client and target socket
      /// </summary>
      public int ConnectionBufferSize = 49152;
      /// <summary>
      /// Filled only for ProxyRecordInternal answers, from the fields after the buffer size.
      /// </summary>
      public List<Int32> sessions = new List<Int32>(10);
      public ProxyObtainQuery(ProxyRecordBase record, ObtainResult end_callback)
      {
        proxyRecord = record;
        OnObtainEnd = end_callback;
      }
    }

    /// <summary>
    /// Loading proxy query result.
    /// </summary>
    public class ProxyListLoadQuery : QueryResult
    {
      public ProxyLoadListEnd OnLoadEnd;
      public ProxyLoadListBegin OnLoadBegin;
      public ProxyLoadListParseLine OnParseLine;
      public ProxyListLoadQuery(ProxyLoadListEnd end_callback, ProxyLoadListBegin begin_callback, ProxyLoadListParseLine parse_callback)
      {
        OnLoadEnd = end_callback;
        OnLoadBegin = begin_callback;
        OnParseLine = parse_callback;
      }
    }

    /// <summary>
    /// DNBL Checking query result.
    /// </summary>
    public class ProxyDNBLCheckQuery : QueryResult
    {
      public ProxyRecordBase proxyRecord;
      public ProxyDNBLCheck OnCheckEnd;
      public ProxyDNBLCheckQuery(ProxyRecordBase record, ProxyDNBLCheck end_callback)
      {
        proxyRecord = record;
        OnCheckEnd = end_callback;
      }
    }

    /// <summary>
    /// Login query result.
    /// </summary>
    public class LoginQuery : QueryResult
    {
      /// <summary>
      /// Only the first response line carries the login result; later lines are taken as the show
      /// URL.
      /// </summary>
      public bool bFirstLine = false;
      public string LicenseExpired;
      public string EscortDBExpired;
      public string EscortDBLicense;
      public int EscortDBProxiesRemained;
      public int EscortDBTodayUsed;
      public bool IsAccountActive = false;
      public int EarringsExpired = 0;
      public string License = "Free";
      public string EscortShowURL = string.Empty;

      public LoginQuery(LoginResult callback)
      {
        OnLoginEnd = callback;
      }
      public LoginResult OnLoginEnd;
    }

    /// <summary>
    /// Here comes logic parts of Escort backend.
    /// Server calls.
    /// </summary>
    #region Logic

    public event EventHandler<MessageEventArgs> ServerWarning;
    private void OnServerWarning(string message)
    {
      // The warning is raised on a new thread so the login line parser is not blocked; handlers
      // must marshal to the UI thread themselves, and with no subscriber the call throws inside
      // that thread.
      Thread thread = new Thread(() =>
      {
        ServerWarning(this, new MessageEventArgs() { Message = message });
      });
      thread.Start();
    }

    /// <summary>
    /// Login delegate.
    /// </summary>
    /// <param name="result">Login result.</param>
    public delegate void LoginResult(LoginQuery result);

    /// <summary>
    /// @b Logout action.
    /// </summary>
    public void ClearSession()
    {
      SessionId = string.Empty;
    }

    /// <summary>
    /// Event handler for query success.
    /// </summary>
    /// <param name="data">Query result</param>
    void OnQuerySuccess(Object data)
    {
      // Type checks run in order and the first match returns; a handler exception is swallowed
      // here, so callers never see it.
      try
      {
        if (data is ProxyObtainSessionQuery)
        {
          (data as ProxyObtainSessionQuery).OnObtainEnd((data as ProxyObtainSessionQuery));
          return;
        }
        if (data is ProxyObtainQuery)
        {
          (data as ProxyObtainQuery).OnObtainEnd((data as ProxyObtainQuery));
          return;
        }
        if (data is LoginQuery)
        {
          (data as LoginQuery).OnLoginEnd((data as LoginQuery));
          return;
        }
        if (data is ProxyListLoadQuery)
        {
          (data as ProxyListLoadQuery).OnLoadEnd((data as ProxyListLoadQuery));
          return;
        }
        if (data is ProxyDNBLCheckQuery)
        {
          (data as ProxyDNBLCheckQuery).OnCheckEnd((data as ProxyDNBLCheckQuery));
          return;
        }
        if (data is WorkerQuery)
        {
          (data as WorkerQuery).OnQueryComplete((data as WorkerQuery).BufferResult());
          return;
        }
        throw new Exception("[PUBLIC SERVICE WORKER] Object not implemented.");
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Event handler for query failed.
    /// </summary>
    /// <param name="error">Query error.</param>
    /// <param name="data">Query result.</param>
    void OnQueryFailed(string error, Object data)
    {
      // The error text is stored on the query before its callback runs, so callbacks can tell
      // failure from success by error; a WorkerQuery gets an empty string instead of its buffer.
      try
      {
        if (data is ProxyObtainSessionQuery)
        {
          (data as ProxyObtainSessionQuery).error = error;
          (data as ProxyObtainSessionQuery).OnObtainEnd((data as ProxyObtainSessionQuery));
          return;
        }
        if (data is LoginQuery)
        {
          (data as LoginQuery).error = error;
          (data as LoginQuery).OnLoginEnd((data as LoginQuery));
          return;
        }
        if (data is ProxyObtainQuery)
        {
          (data as ProxyObtainQuery).error = error;
          (data as ProxyObtainQuery).OnObtainEnd((data as ProxyObtainQuery));
          return;
        }
        if (data is ProxyListLoadQuery)
        {
          (data as ProxyListLoadQuery).error = error;
          (data as ProxyListLoadQuery).OnLoadEnd((data as ProxyListLoadQuery));
          return;
        }
        if (data is ProxyDNBLCheckQuery)
        {
          (data as ProxyDNBLCheckQuery).error = error;
          (data as ProxyDNBLCheckQuery).OnCheckEnd((data as ProxyDNBLCheckQuery));
          return;
        }
        if (data is WorkerQuery)
        {
          (data as WorkerQuery).error = error;
          (data as WorkerQuery).OnQueryComplete(string.Empty);
          return;
        }
        throw new Exception("[PUBLIC SERVICE WORKER] Object not implemented.");
      }
      catch (Exception)
      {
      }

    }
    /// <summary>
    /// Event handler for indomin line readed from stream.
    /// </summary>
    /// <param name="line">Indomin line.</param>
    /// <param name="data">Data from http query declared lizer.</param>
    void OnLineReaded(string line, Object data)
    {
      // Every exception thrown while parsing a line is swallowed, so a malformed line is simply
      // dropped and the query keeps its previous state.
      try
      {
        if (data is ProxyListLoadQuery)
        {
          ProxyListLoadQuery query = data as ProxyListLoadQuery;
          // Until the header line "ResultOK#count" arrives, lines are treated as the header; after
          // it each line is a proxy record. Example: "ResultOK#250" calls OnLoadBegin with 250.
          if (query.bSuccess == false)
          {
            string[] pair = line.Split(Char.Parse("#"));
            // A header with no '#' aborts the whole download rather than guessing at its format.
            if (pair.Length < 2)
            {
              query.inetWorker.AbortQuery();
              throw new Exception("Wrong answer received from server then loading list proxys. Aborting. Line: " + line);
            }
            if (pair[0] == "ResultOK")
            {
              query.bSuccess = true;
              query.OnLoadBegin(query, int.Parse(pair[1]));
            }
            else
            {
              // A non-OK header leaves bSuccess false, so each later line is also parsed as a
              // header.
              query.error = pair[1];
            }
          }
          else
          {
            query.OnParseLine(query, line);
          }
          return;
        }
        
        if (data is ProxyDNBLCheckQuery)
        {
          ProxyDNBLCheckQuery query = data as ProxyDNBLCheckQuery;
          // Only the first OK line is used; any line after it throws and is dropped.
          if (query.bSuccess)
          {
            throw new Exception("Answer allready received and parsed. Something wrong received. Ignoring.");
          }
          string[] pair = line.Split(Char.Parse("#"));
          if (pair[0] == "ResultOK")
          {
            query.proxyRecord.ParseDNBLCheckResult(pair[1]);
            query.bSuccess = true;
          }
          else
          {
            query.error = pair[1];
          }
          return;
        }

        if (data is ProxyObtainSessionQuery)
        {
          ProxyObtainSessionQuery query = data as ProxyObtainSessionQuery;
          // A positive session number marks the answer as already parsed; a value of zero or less
          // lets a later line overwrite it.
          if(query.nNewSession > 0)
          {
            throw new Exception("New session answer allready parsed. Ignoring.");
          }
          string[] pair = line.Split(Char.Parse("#"));
          if (pair[0] == "ResultOK")
          {
            query.nNewSession = Int32.Parse(pair[1]);
            // The buffer size field is optional; without it the default of 49152 stays.
            if (pair.Length > 2)
            {
              query.ConnectionBufferSize = Int32.Parse(pair[2]);
            }
            query.bSuccess = true;
          }
          else
          {
            query.error = pair[1];
          }
          return;
        }

        if (data is ProxyObtainQuery)
        {
          ProxyObtainQuery query = data as ProxyObtainQuery;
          if (query.bSuccess)
          {
            throw new Exception("Answer allready received and parsed. Something wrong received. Ignoring.");
          }
          string[] pair = line.Split(Char.Parse("#"));
          if (pair[0] == "ResultOK")
          {
            query.bSuccess = true;
            query.proxyRecord.IPAddress = pair[1];
            query.proxyRecord.HostName = pair[2];
            query.proxyRecord.LastUsed = ProxyLastTimeUsed.Today;

            // Internal answers carry IP#host#redirectIP#redirectPort#left#today#dnbl#buffer and
            // then session ids. The loop stops before the last field, so a trailing empty field
            // from a final '#' is never parsed.
            if (query.proxyRecord is ProxyRecordInternal || query.proxyRecord is ProxyRecordInternalDevice)
            {
              query.RedirectServerIP = pair[3];
              query.RedirectServerPort = Int32.Parse(pair[4]);
              query.SocksLeft = Int32.Parse(pair[5]);
              query.SocksTodayGeted = Int32.Parse(pair[6]);
              query.proxyRecord.ParseDNBLCheckResult(pair[7]);
              query.ConnectionBufferSize = Int32.Parse(pair[8]);

              if (query.proxyRecord is ProxyRecordInternal)
              {
                for (int i = 9; i < pair.Length - 1; ++i)
                  query.sessions.Add(Int32.Parse(pair[i]));
              }
            }
            else if (query.proxyRecord is ProxyRecordExternal)
            {
              (query.proxyRecord as ProxyRecordExternal).SocksPort = Int32.Parse(pair[3]);
              (query.proxyRecord as ProxyRecordExternal).HttpPort = Int32.Parse(pair[3]);
              query.SocksLeft = Int32.Parse(pair[4]);
              query.SocksTodayGeted = Int32.Parse(pair[5]);
              query.proxyRecord.ParseDNBLCheckResult(pair[6]);
            }
          }
          else
          {
            // LastUsed is set to Today even when the server refuses the proxy.
            query.proxyRecord.LastUsed = ProxyLastTimeUsed.Today;
            query.error = pair[1];
          }
          return;
        }

        if (data is LoginQuery)
        {
          LoginQuery query = data as LoginQuery;
          if (query.bFirstLine == false)
          {
            query.bFirstLine = true;
            string[] pair = line.Split(Char.Parse("#"));
            // A warning login counts as success; the ninth field holds the text sent to
            // ServerWarning.
            if (pair[0] == "ResultOK" || pair[0] == "ResultWarning")
            {
              // This setter also copies the session key into CommonStorage, so later requests use
              // it.
              SessionId = pair[1];
              query.EscortDBTodayUsed = Int32.Parse(pair[2]);
              query.LicenseExpired = pair[3];
              query.EscortDBExpired = pair[4];
              query.EscortDBProxiesRemained = Int32.Parse(pair[5]);
              query.License = pair[6];
              query.EscortDBLicense = pair[7];
              if (pair[0] == "ResultWarning")
              {
                OnServerWarning(pair[8]);
              }
              query.bSuccess = true;
            }
            else
            {
              query.error = pair[1];
            }
          }
          else
          {
            query.EscortShowURL = line;
          }
          return;
        }

        if (data is WorkerQuery)
        {
          (data as WorkerQuery).OnLineReaded(line);
          return;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// @b API Login operation
    /// </summary>
    /// <param name="OnLoginEndCallback">Callback declared LoginResult.</param>
    /// <returns>Login query result.</returns>
    public LoginQuery Login(LoginResult OnLoginEndCallback)
    {
      return Login(OnLoginEndCallback, Username, Password);
    }

    /// <summary>
    /// @b API Adds proxy to favorites or removes it from them.
    /// </summary>
    /// <param name="proxy">Proxy record.</param>
    /// <param name="isAdd">True to add, false to remove.</param>
    public void Favorites(ProxyRecordBase proxy, bool isAdd)
    {
      // Wraps the single record in a list so both overloads send the same request.
      Favorites(new List<ProxyRecordBase>{proxy}, isAdd);
    }

    public void Favorites(List<ProxyRecordBase> proxy, bool isAdd)
    {
      // Without a session nothing is sent and no callback runs, because this query has no typed
      // callback.
      if (SessionId == string.Empty)
      {
        return;
      }

      QueryResult queryResult = new QueryResult();
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      StringBuilder IDs = new StringBuilder();
      string delimiter = ",";
      for (int i = 0; i < proxy.Count; ++i)
      {
        // Own proxies have no service id and are skipped.
        if (proxy[i] is ProxyRecordOwn)
        {
          continue;
        }
        IDs.Append(proxy[i].Id.ToString());
        // The separator depends on the position in the list, not on whether a later id is written,
        // so a skipped last item leaves a trailing comma.
        if(proxy.Count > 1 && i < proxy.Count - 1)
        {
          IDs.Append(delimiter);
        }
      }
      // If every record was an own proxy, no request is sent.
      if (IDs.Length == 0)
      {
        return;
      }
      queryResult.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceFavoritesManager,
        string.Format(
          "u={0}&s={1}&c={2}&i={3}",
          Username.ToEscapeSequence(),
          SessionId,
          isAdd == true ? "a" : "r",
          IDs.ToString()
          ),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
      );

    }

    public void Blocklist(ProxyRecordBase proxy, bool isAdd, WorkerResult OnComplete = null)
    {
      Blocklist(new List<ProxyRecordBase> { proxy }, isAdd, OnComplete);
    }

    public void Blocklist(List<ProxyRecordBase> proxy, bool isAdd, WorkerResult OnComplete = null)
    {
      if (SessionId == string.Empty)
      {
        return;
      }
      // OnComplete, when given, runs once the service has answered the request or it has failed.
      QueryResult queryResult = OnComplete == null ? new QueryResult() : new WorkerQuery(OnComplete);
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      StringBuilder IDs = new StringBuilder();
      string delimiter = ",";
      for (int i = 0; i < proxy.Count; ++i)
      {
        if (proxy[i] is ProxyRecordOwn)
        {
          continue;
        }
        IDs.Append(proxy[i].Id.ToString());
        if (proxy.Count > 1 && i < proxy.Count - 1)
        {
          IDs.Append(delimiter);
        }
      }
      if (IDs.Length == 0)
      {
        return;
      }
      queryResult.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceBlocked,
        string.Format("u={0}&s={1}&c={2}&i={3}", Username.ToEscapeSequence(), SessionId, isAdd == true ? "a" : "r", IDs.ToString()),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
      );
    }

    public void PrivateStatistics(WorkerResult OnComplete)
    {
      ServiceGETQuery(CommonStorage.sServicePrivateStatPath, string.Empty, OnComplete);
    }

    private void ServiceGETQuery(string script_path, string query_params, WorkerResult OnComplete)
    {
      WorkerQuery query = new WorkerQuery(OnComplete);
      query.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, query);

      query.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        script_path,
        query_params,
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_GET
      );
    }

    /// <summary>
    /// @b API Login operation
    /// </summary>
    /// <param name="OnLoginEndCallback">Callback using in querys.</param>
    /// <param name="username">Escort DB login</param>
    /// <param name="password">Escort DB password</param>
    /// <returns>Login query result.</returns>
    public LoginQuery Login(LoginResult OnLoginEndCallback, string username, string password)
    {
      // The credentials are stored before the request so that the one-argument Login and later
      // queries reuse them.
      Username = username;
      Password = password;

      LoginQuery query = new LoginQuery(OnLoginEndCallback);
      query.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, query);

      query.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceLoginPath,
        string.Format(
          "u={0}&p={1}&v={2}&ll={3}",
          Username.ToEscapeSequence(),
          Password.ToEscapeSequence(),
          CommonStorage.GetAppVersion(),
          BrireNex.Properties.Settings.Default.IsIncomingConnectionsAllowed ? BrireNex.Properties.Settings.Default.IncomingConnectionPort.ToString() : "0"
        ),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
        );

      return query;
    }

    public string Username
    {
      get
      {
        return username;
      }
      set
      {
        username = value;
      }
    }

    public string Password
    {
      get
      {
        return password;
      }
      set
      {
        password = value;
      }
    }

    public string SessionId
    {
      get
      {
        return ssid;
      }
      private set
      {
        ssid = value;
        CommonStorage.sAccountSessionKey = ssid;
      }
    }

    public bool IsLogedIn
    {
      get
      {
        bool bLoged = false;
        // A null or empty session id both count as logged out.
        if (SessionId != null)
        {
          bLoged = SessionId != string.Empty;
        }
        return bLoged;
      }
    }

    /// <summary>
    /// @b API Obtain new proxy record.
    /// </summary>
    /// <param name="proxyRecord">Proxy record to obtain.</param>
    /// <param name="OnObtainEnd">Callback using in querys.</param>
    /// <returns>Obtain query result.</returns>
    public ProxyObtainQuery ObtainProxy(ProxyRecordBase proxyRecord, string sUsedServers, ObtainResult OnObtainEnd)
    {
      // Unlike Favorites, this throws when there is no session instead of returning quietly.
      if (SessionId == string.Empty)
      {
        throw new Exception("[SERVICE WORKER] Could not send query, becouse not loged in service");
      }

      ProxyObtainQuery queryResult = new ProxyObtainQuery(proxyRecord, OnObtainEnd);
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      queryResult.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceGetProxyPath,
        string.Format(
          "u={0}&s={1}&i={2}&bfz={3}&used={4}&local={5}&v={6}",
          Username.ToEscapeSequence(),
          SessionId,
          proxyRecord.Id,
          queryResult.ConnectionBufferSize,
          sUsedServers,
          CommonStorage.bIsLocalRedirectAvailable && BrireNex.Properties.Settings.Default.IsIncomingConnectionsAllowed ? BrireNex.Properties.Settings.Default.IncomingConnectionPort.ToString() : "0",
          CommonStorage.GetAppVersion()
        ),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
        );

      return queryResult;
    }

    /// <summary>
    /// Only login and obtain queries can be aborted; any other type, including null, is ignored
    /// without error.
    /// </summary>
    public void Abort(Object query)
    {
      try
      {
        if (query is LoginQuery)
        {
          (query as LoginQuery).inetWorker.AbortQuery();
        }
        else if (query is ProxyObtainQuery)
        {
          (query as ProxyObtainQuery).inetWorker.AbortQuery();
        }
        else
        {
          throw new Exception(string.Format("Object not implemented: {0}", query.ToString()));
        }
      }
      catch (Exception) 
      {
      }
    }

    public ProxyObtainSessionQuery ObtainBackconnectSession(UInt32 proxyID, string sRedirectIP, int nRedirectPort, SessionObtainResult OnObtainEnd)
    {
      if (SessionId == string.Empty)
      {
        throw new Exception("[SERVICE WORKER] Could not send query, becouse not loged in service");
      }

      ProxyObtainSessionQuery queryResult = new ProxyObtainSessionQuery(proxyID, sRedirectIP, nRedirectPort, OnObtainEnd);
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      queryResult.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceGetSessionPath,
        string.Format(
          "u={0}&s={1}&i={2}&bfz={3}&rip={4}&rp={5}",
          Username.ToEscapeSequence(),
          SessionId,
          proxyID,
          queryResult.ConnectionBufferSize,
          sRedirectIP,
          nRedirectPort
        ),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
        );

      return queryResult;
    }

    /// <summary>
    /// @b API Load proxy records operation.
    /// </summary>
    /// <param name="end_callback">Called then operation end.</param>
    /// <param name="begin_callback">Called then type of operation resolved.</param>
    /// <param name="parse_callback">Called on each parsed line of documents body.</param>
    /// <returns>Query result.</returns>
    public ProxyListLoadQuery LoadList(string CountryFilter, ProxyLoadListEnd end_callback, ProxyLoadListBegin begin_callback, ProxyLoadListParseLine parse_callback)
    {
      if (SessionId == string.Empty)
      {
        throw new Exception("[PUBLIC SERVICE WORKER] Could not send query, becouse not loged in service");
      }

      ProxyListLoadQuery queryResult = new ProxyListLoadQuery(end_callback, begin_callback, parse_callback);
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      queryResult.inetWorker.HttpQuery(
        CommonStorage.sServiceDomain,
        CommonStorage.sServiceHostname,
        CommonStorage.sServiceGetListPath,
        string.Format(
          "u={0}&s={1}&c={2}", Username.ToEscapeSequence(), SessionId, CountryFilter
        ),
        InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
        );

      return queryResult;
    }

    /// <summary>
    /// @b API Check proxy record in DNBLs.
    /// </summary>
    /// <param name="proxyRecord">Proxy record.</param>
    /// <param name="OnCheckEnd">Called then operation end.</param>
    /// <returns>Query result.</returns>
    public ProxyDNBLCheckQuery CheckInDNBL(ProxyRecordBase proxyRecord, ProxyDNBLCheck OnCheckEnd)
    {
      ProxyDNBLCheckQuery queryResult = new ProxyDNBLCheckQuery(proxyRecord, OnCheckEnd);
      queryResult.inetWorker = new InetWorker(OnQuerySuccess, OnQueryFailed, OnLineReaded, queryResult);

      // Own proxies are checked by raw address with GET; service proxies are checked by id under
      // the session with POST.
      if (proxyRecord is ProxyRecordOwn)
      {
        queryResult.inetWorker.HttpQuery(
          CommonStorage.sServiceDomain,
          CommonStorage.sServiceHostname,
          CommonStorage.sServiceCheckOwnDNBL,
          string.Format(
            "{0}", proxyRecord.IPAddress
          ),
          InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_GET
          );
      }
      else
      {
        queryResult.inetWorker.HttpQuery(
          CommonStorage.sServiceDomain,
          CommonStorage.sServiceHostname,
          CommonStorage.sServiceCheckEscortDbDNBL,
          string.Format(
            "id={0}&s={1}&u={2}", proxyRecord.Id.ToString(), SessionId, Username.ToEscapeSequence()
          ),
          InetWorker.HTTP_QUERY_TYPE.HTTP_QUERY_POST
          );
      }
      return queryResult;
    }
    #endregion
  }
}
