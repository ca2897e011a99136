/*
 * Manages connections to one proxy at proxyIP:proxyPort and leaves the wire protocol to subclasses
 * through the Prepare and Parse hooks at the end of the class. A client connection takes a
 * pre-connected socket from the reserve pool or opens a new one. It then walks an async chain of
 * hello, optional auth and connect steps, where each callback posts the next step, and ends in a
 * receive-send-receive relay from proxy to client. CheckProxy runs the same handshake on a
 * background thread, waiting on the shared checkResult after each async call, then fetches a check
 * URL through the tunnel. Outcomes leave the class only through the ProfileGate delegate fields.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using BrireNex.Core.Types;

namespace BrireNex.Core.Classes
{
    class ProxyServer
    {
        /// <summary>
        /// Address and port used for every proxy connection: reserve sockets, client connections
        /// and the checker.
        /// </summary>
        protected string          proxyIP;
        protected int             proxyPort;
        /// <summary>
        /// Starts as PROXY_UNKNOWN; nothing in this class changes or reads it.
        /// </summary>
        protected PROXY_TYPE      type = PROXY_TYPE.PROXY_UNKNOWN;

        /// <summary>
        /// Lock object guarding nProxyConnectionErrors, which the connect callbacks update from
        /// pool threads.
        /// </summary>
        protected Object          critSection;
        /// <summary>
        /// Consecutive failed connects; reset to 0 by any successful connect in OnConnectComplete.
        /// </summary>
        protected UInt32          nProxyConnectionErrors;
        /// <summary>
        /// Target number of reserve sockets, pooled plus still connecting.
        /// </summary>
        protected UInt32          nProxyReserveConnections;
        /// <summary>
        /// Reserve connects started but not yet completed; changed only under the reserveSockets
        /// lock so CheckReserveConnections does not overshoot the target.
        /// </summary>
        protected int             nProxyReservePreparing;
        /// <summary>
        /// Milliseconds the last check took to complete the TCP connect to the proxy, passed to
        /// OnProxyReady.
        /// </summary>
        protected int             nProxyResponseTime;

        /// <summary>
        /// Handshake between CheckThread and the check callbacks: the thread resets it, starts one
        /// async call, and waits while the callback signals Success or Error with a description.
        /// </summary>
        protected AsyncResult     checkResult;
        /// <summary>
        /// Already-connected sockets waiting for a client; the list itself serves as the lock for
        /// the pool and for nProxyReservePreparing.
        /// </summary>
        protected List<Socket>    reserveSockets = new List<Socket>();

        /// <summary>
        /// Outbound notifications; they are invoked without null checks, so each path that is used
        /// needs its handler assigned.
        /// </summary>
        public ProfileGate.ProxyEventClientDataSended    OnClientDataSended;
        public ProfileGate.ProxyEventConnectionClosed    OnProxyConnectionClosed;
        public ProfileGate.ProxyEventConnected           OnProxyConnected;
        public ProfileGate.ProxyEventConnectFailed       OnProxyConnectFailed;
        public ProfileGate.ProxyEventDied                OnProxyDied;
        public ProfileGate.ProxyEventReady               OnProxyReady;
        public ProfileGate.ProxyEventCheckFailed         OnCheckFail;

        /// <summary>
        /// reserve_num sets the pool target; no sockets are opened here, the pool fills only when
        /// CheckReserveConnections runs.
        /// </summary>
        public ProxyServer(String ip, int port, UInt32 reserve_num)
        {
            proxyIP = ip;
            proxyPort = port;
            nProxyConnectionErrors   = 0;
            nProxyReservePreparing   = 0;
            nProxyResponseTime       = 0;
            nProxyReserveConnections = reserve_num;
            critSection              = new Object();
        }

        /// <summary>
        /// Creates an IPv4 TCP socket with the shared ProxySocket settings; any failure is rethrown
        /// as a plain Exception that keeps only the original message.
        /// </summary>
        protected Socket CreateSocket()
        {
            try
            {
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                ProxySocket.ApplyCommonSettingsOnSocket(sock);
                return sock;
            }
            catch (Exception ex)
            {
                throw new Exception("[PROXY] Critical error occured then creating socket: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands out the first pooled socket that still looks alive, or null when none does; every
        /// socket inspected, alive or dead, leaves the pool.
        /// </summary>
        public virtual Socket GetReserveSocket()
        {
            Socket resSock = null;

            lock (reserveSockets)
            {
                if (reserveSockets.Count > 0)
                {
                    // The index stays at 0: each inspected socket is removed, so the next one slides
                    // into its slot.
                    for (int indx = 0; indx < reserveSockets.Count && resSock == null; )
                    {
                        try
                        {
                            // A successful zero-byte send is followed by a thrown WouldBlock, so
                            // it lands in the same catch as a native WouldBlock and both count as
                            // alive.
                            reserveSockets[indx].Send(new byte[0], 0, SocketFlags.None);   //check is reserved connection is alive
                            throw new SocketException((int)SocketError.WouldBlock);
                        }
                        catch (Exception ex)
                        {
                            // Any other exception or socket error marks this entry as dead,
                            // leaving resSock null so the loop keeps scanning.
                            if (ex is SocketException)
                            {
                                if ((ex as SocketException).NativeErrorCode.Equals((int)SocketError.WouldBlock))      //Would Block - it's OK :-)
                                {
                                    resSock = reserveSockets[indx];
                                }
                            }
                        }

                        if (resSock == null) reserveSockets[indx].Close();     // a dead socket is closed
                        // Removal happens for the returned socket too, so a pooled socket is never
                        // handed out twice.
                        reserveSockets.Remove(reserveSockets[indx]);
                    }
                }
            }

            return resSock;
        }

        /// <summary>
        /// Completion of a reserve connect: a connected socket joins the pool, a failed one is
        /// closed, and the pending count drops in both cases so a later refill can start a
        /// replacement.
        /// </summary>
        protected void ReserveConnectionOpenned(IAsyncResult ar)
        {
            Socket resSocket = ar.AsyncState as Socket;

            try
            {
                resSocket.EndConnect(ar);
                lock (reserveSockets)
                {
                    reserveSockets.Add(resSocket);
                }
            }
            catch (Exception)
            {
                resSocket.Close();
            }

            lock (reserveSockets)
            {
                nProxyReservePreparing--;
            }
        }

        /// <summary>
        /// Empty hook for subclasses; the base class keeps no sessions.
        /// </summary>
        public virtual void TestSessions() { }

        /// <summary>
        /// Starts enough async connects to bring pool plus pending up to nProxyReserveConnections.
        /// Example: target 5, pool 2, pending 1 passes the check and starts 2 more, so pending
        /// becomes 3.
        /// </summary>
        protected virtual void CheckReserveConnections()
        {
            try 
            {
                lock(reserveSockets)
                {
                    // No connect is started when the pool is full or when pending connects already
                    // cover the shortfall.
                    if (reserveSockets.Count < nProxyReserveConnections && 
                        nProxyReservePreparing < (nProxyReserveConnections - reserveSockets.Count)) 
                    {
                        for(int indx = reserveSockets.Count + nProxyReservePreparing; indx < nProxyReserveConnections; indx++) 
                        {
                            // Each new socket reports back through ReserveConnectionOpenned, which
                            // adds it to the pool or closes it.
                            Socket resSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            ProxySocket.ApplyCommonSettingsOnSocket(resSocket);
                            resSocket.BeginConnect(proxyIP, proxyPort, new AsyncCallback(ReserveConnectionOpenned), resSocket);
                            nProxyReservePreparing++;
                        }
                    }
                }
            }
            catch(Exception)
            {
                //do nothing..this function will be called anyway
            }
        }

        /// <summary>
        /// Runs CheckThread on a background thread so the caller returns at once; the result
        /// arrives later on that thread through OnProxyReady or OnCheckFail, with callbackObject
        /// passed back unchanged.
        /// </summary>
        public virtual void CheckProxy(Object callbackObject)
        {
            Thread thread = new Thread(new ParameterizedThreadStart(this.CheckThread));
            thread.IsBackground = true;
            thread.Start(callbackObject);
        }

        /// <summary>
        /// Adds the proxy port as a last path segment; for example, a check URL of
        /// example.com/check with port 8080 becomes example.com/check/8080. Subclasses may append
        /// other data.
        /// </summary>
        protected virtual void AppendDataForCheckUrl(ref string sUrlPath)
        {
            sUrlPath += "/" + proxyPort.ToString();
        }

        /// <summary>
        /// Blocking check of the proxy: connect, the same hello, auth and connect steps a client
        /// uses, then an HTTP GET through the tunnel whose status must be OK. Each step starts one
        /// async call and waits on checkResult with a limit of 20; a miss raises a
        /// ProxyCheckException whose result code names the failed stage.
        /// </summary>
        private void CheckThread(object callbackObject)
        {
            ProxySocket checkSocket = null;

            try
            {
                String sProxyCheckUrl = CommonStorage.GetProxyCheckUrl();
                AppendDataForCheckUrl(ref sProxyCheckUrl);

                // Splits at the first slash only: example.com/check/8080 gives host example.com
                // and path check/8080, which the next lines turn into /check/8080. With the base
                // AppendDataForCheckUrl there is always a slash.
                String[] urlParts = sProxyCheckUrl.Split(new char[]{'/'}, 2);
                if (urlParts.Length < 2)
                    throw new ProxyCheckException("Wrong URL for checking proxy!", PROXY_CHECK_RESULT.RESULT_SYSTEM_ERROR);

                urlParts[1] = "/" + urlParts[1];

                checkSocket = new ProxySocket();
                checkSocket.remoteSocket = CreateSocket();
                checkResult = new AsyncResult();
                checkResult.Reset();
                // Only the TCP connect is timed; later steps do not count toward
                // nProxyResponseTime.
                DateTime timerStart = DateTime.Now;

                checkSocket.remoteSocket.BeginConnect(proxyIP, proxyPort, new AsyncCallback(OnCheckSocketConnected), checkSocket);
                if (!checkResult.Wait(20))
                    throw new ProxyCheckException("Connection error: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_TIMEOUT);

                DateTime timerEnd = DateTime.Now;
                nProxyResponseTime = (int)(timerEnd - timerStart).TotalMilliseconds;
                
                // The checker asks the proxy to reach the check host on port 80 whatever the URL
                // says.
                checkSocket.targetAddress = urlParts[0];
                checkSocket.targetPort = 80;

                // Hello and auth are optional: a step is skipped when its Prepare hook leaves
                // nClientDataLen at 0.
                PrepareHelloRequest(checkSocket);
                if (checkSocket.nClientDataLen > 0)
                {

                    checkResult.Reset();
                    checkSocket.remoteSocket.BeginSend(checkSocket.clientBuffer, 0, (int)checkSocket.nClientDataLen,
                                                       SocketFlags.None, new AsyncCallback(OnCheckDataSended), checkSocket);
                    if (!checkResult.Wait(20))
                        throw new ProxyCheckException("Error occured while sending hello request to proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_TIMEOUT);

                    checkResult.Reset();
                    checkSocket.remoteSocket.BeginReceive(checkSocket.serverBuffer, 0, checkSocket.serverBuffer.Length,
                                                          SocketFlags.None, new AsyncCallback(OnCheckSocketDataReceived), checkSocket);

                    if (!checkResult.Wait(20))
                        throw new ProxyCheckException("Error occured while wating hello request answer from proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_TIMEOUT);

                    ParseHelloAnswer(checkSocket);
                }

                // Auth-stage waits report RESULT_AUTH_TIMEOUT instead of RESULT_TIMEOUT.
                PrepareAuthRequest(checkSocket);
                if (checkSocket.nClientDataLen > 0)
                {
                    checkResult.Reset();
                    checkSocket.remoteSocket.BeginSend(checkSocket.clientBuffer, 0, (int)checkSocket.nClientDataLen,
                                                       SocketFlags.None, new AsyncCallback(OnCheckDataSended), checkSocket);
                    if (!checkResult.Wait(20))
                        throw new ProxyCheckException("Error occured while sending AUTH request to proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_AUTH_TIMEOUT);

                    checkResult.Reset();
                    checkSocket.remoteSocket.BeginReceive(checkSocket.serverBuffer, 0, checkSocket.serverBuffer.Length,
                                                          SocketFlags.None, new AsyncCallback(OnCheckSocketDataReceived), checkSocket);

                    if (!checkResult.Wait(20))
                        throw new ProxyCheckException("Error occured while wating AUTH answer from proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_AUTH_TIMEOUT);

                    ParseAuthAnswer(checkSocket);
                }

                // The connect request is sent without a length check; a zero-length send ends in
                // the error branch of OnCheckDataSended.
                PrepareConnectRequest(checkSocket);
                
                checkResult.Reset();
                checkSocket.remoteSocket.BeginSend(checkSocket.clientBuffer, 0, (int)checkSocket.nClientDataLen,
                                                   SocketFlags.None, new AsyncCallback(OnCheckDataSended), checkSocket);
                if (!checkResult.Wait(20))
                    throw new ProxyCheckException("Error occured while sending connect request to proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_TIMEOUT);

                checkResult.Reset();
                checkSocket.remoteSocket.BeginReceive(checkSocket.serverBuffer, 0, checkSocket.serverBuffer.Length,
                                                      SocketFlags.None, new AsyncCallback(OnCheckSocketDataReceived), checkSocket);

                if (!checkResult.Wait(20))
                    throw new ProxyCheckException("Error occured while wating connect request answer from proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_TIMEOUT);

                // Lets a subclass validate the proxy's connect answer; throwing here fails the
                // check through the catch below.
                ParseRequestAnswerForChecker(checkSocket);

                // HTTP request to server

                String sTHttpRequest = "GET " +
                    urlParts[1] + 
                    " HTTP/1.1\r\nHost: " +
                    urlParts[0] + 
                    "\r\nUser-Agent: " +
                    CommonStorage.GetAppUserAgent() +
                    "\r\n" + CommonStorage.GetSecurityHeader() +
                    " check\r\nConnection: close\r\n\r\n";

                // The request asks the server to close the connection, which lets the read loop
                // below stop at end of stream; the security header line gets the word check
                // appended.
                checkResult.Reset();
                // Sending sTHttpRequest.Length bytes matches the encoded array because ASCII
                // yields one byte per character.
                checkSocket.remoteSocket.BeginSend(ASCIIEncoding.ASCII.GetBytes(sTHttpRequest), 0, sTHttpRequest.Length,
                                                   SocketFlags.None, new AsyncCallback(OnCheckDataSended), checkSocket);
                if (!checkResult.Wait(20))
                    throw new ProxyCheckException("Error occured while sending HTTP request trouch proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_SERVER_BUSY);

                StringBuilder sHttpAnswer = new StringBuilder();

                do
                {
                    checkResult.Reset();
                    checkSocket.remoteSocket.BeginReceive(checkSocket.serverBuffer, 0, checkSocket.serverBuffer.Length,
                                                          SocketFlags.None, new AsyncCallback(OnCheckSocketHttpDataReceived), checkSocket);

                    if (!checkResult.Wait(20))
                        throw new ProxyCheckException("Error occured while wating data from server trouch proxy: " + checkResult.ErrorDescription, PROXY_CHECK_RESULT.RESULT_SERVER_BUSY);

                    // OnCheckSocketHttpDataReceived sets the length to 0 when the server closes
                    // the connection, which ends the loop; every other chunk is appended as ASCII.
                    if (checkSocket.nServerDataLen == 0)    break;  //all data transfered

                    sHttpAnswer.Append(System.Text.Encoding.ASCII.GetString(checkSocket.serverBuffer, 0, (int)checkSocket.nServerDataLen));    
                } while (true);


                // Only HTTP_OK counts as success; the body is handed to OnProxyReady together with
                // the connect time.
                HttpParser httpAnswer = new HttpParser(sHttpAnswer.ToString());

                if (httpAnswer.nResponseCode != HttpParser.HTTP_RESPONSE_CODE.HTTP_OK)
                    throw new ProxyCheckException("Server return wrong status: " + httpAnswer.sResponseDescription, PROXY_CHECK_RESULT.RESULT_SERVER_ERR);
    
                OnProxyReady(callbackObject, httpAnswer.sContentData, nProxyResponseTime);
            }
            catch (ProxyCheckException pcEx)
            {
                // Stage failures keep the result code chosen where they were thrown.
                OnCheckFail(callbackObject, pcEx.Message, pcEx.CheckResult);
            }
            catch (Exception ex)
            {
                // Any other failure, such as socket creation or a parser exception, is reported as
                // RESULT_TIMEOUT.
                OnCheckFail(callbackObject, ex.Message, PROXY_CHECK_RESULT.RESULT_TIMEOUT);
            }

            // Runs after either outcome, so the check socket is closed whether the check passed or
            // failed.
            if (checkSocket != null)
            {
                checkSocket.remoteSocket.Close();
            }
        }

        /// <summary>
        /// Signals checkResult so the waiting CheckThread step can go on or report the error text.
        /// </summary>
        private void OnCheckSocketConnected(IAsyncResult ar)
        {
            ProxySocket tempSocket = ar.AsyncState as ProxySocket;

            try
            {
                tempSocket.remoteSocket.EndConnect(ar);
                checkResult.Success();
            }
            catch (Exception ex)
            {
                checkResult.Error("Error occuring while connecting: {0}".FormatFor(ex.Message));
            }
        }

        /// <summary>
        /// Receive callback for the HTTP body: a zero-byte read means the server closed, which is
        /// stored as length 0 and still signalled as success.
        /// </summary>
        private void OnCheckSocketHttpDataReceived(IAsyncResult ar)
        {
            ProxySocket tempSocket = ar.AsyncState as ProxySocket;

            try
            {
                int nResult = tempSocket.remoteSocket.EndReceive(ar);
                if (nResult == 0)
                {
                    tempSocket.nServerDataLen = 0;
                }
                else if (nResult < 0)
                {
                    throw new Exception("[PROXY] Error occured on socket while reading.");
                }
                else
                    tempSocket.nServerDataLen = (uint)nResult;

                checkResult.Success();
            }
            catch (Exception ex)
            {
                checkResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Receive callback for handshake answers, where a closed connection is an error rather
        /// than an end; a disposed socket is ignored without signalling, so the waiting step runs
        /// into its time limit.
        /// </summary>
        private void OnCheckSocketDataReceived(IAsyncResult ar)
        {
            ProxySocket tempSocket = ar.AsyncState as ProxySocket;

            try
            {
                int nResult = tempSocket.remoteSocket.EndReceive(ar);

                if (nResult <= 0)
                    throw new Exception("Remote socket closed connection.");

                tempSocket.nServerDataLen = (uint)nResult;

                checkResult.Success();
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                checkResult.Error(ex.Message);
            }
        }

        /// <summary>
        /// Send callback for the checker; a send of zero bytes is treated as a failure.
        /// </summary>
        private void OnCheckDataSended(IAsyncResult ar)
        {
            ProxySocket tempSocket = ar.AsyncState as ProxySocket;

            try
            {
                int nResult = tempSocket.remoteSocket.EndSend(ar);
                if (nResult <= 0)
                    throw new Exception("Error occured or connection closed.");

                checkResult.Success();
            }
            catch (Exception ex)
            {
                checkResult.Error("Error occuring while sending to proxy: {0}".FormatFor(ex.Message));
            }
        }

        /// <summary>
        /// Starts the client's proxy handshake; a reserve socket is already connected so it goes
        /// straight to the hello step, otherwise a new socket connects first and OnConnectComplete
        /// continues.
        /// </summary>
        public virtual void OpenConnection(ProfileSocket prfSocket)
        {
            Socket reserveSock = GetReserveSocket();
            
            if (reserveSock == null)
            {
                prfSocket.remoteSocket = CreateSocket();
                prfSocket.remoteSocket.BeginConnect(proxyIP, proxyPort, new AsyncCallback(OnConnectComplete), prfSocket);
                return;
            }

            prfSocket.remoteSocket = reserveSock;

            SendHelloRequest(prfSocket);
        }

        /// <summary>
        /// Reports a failed connect and then closes the proxy side, which also raises
        /// OnProxyConnectionClosed; exceptions from either handler are swallowed.
        /// </summary>
        public virtual void CancelProxyConnection(ProfileSocket prfSocket)
        {
            try
            {
                OnProxyConnectFailed(prfSocket);
                ClientConnectionBroken(prfSocket);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Completes a client's connect and tracks consecutive failures across connections.
        /// </summary>
        protected void OnConnectComplete(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                prfSocket.remoteSocket.EndConnect(ar);
            }
            catch (SocketException ex)
            {
                // A socket error is only logged; the Connected check below then takes the failure
                // path.
                CoreLangExtensions.ToLog("[PROXY] Connection to proxy failed({1}): {0}", ex.Message, ex.ErrorCode);
            }
            catch (Exception) { return; }

            try
            {
                if (prfSocket.remoteSocket.Connected)
                {
                    SendHelloRequest(prfSocket);

                    lock (critSection) { nProxyConnectionErrors = 0; }
                }
                else
                {
                    lock (critSection)
                    {
                        // Post-increment: with the counter at 0 the first 21 failures compare 0 to
                        // 20 and pass, the 22nd compares 21 and raises OnProxyDied, as does every
                        // further failure until a success resets it.
                        if (nProxyConnectionErrors++ > 20)
                            OnProxyDied();
                    }
                    throw new Exception("Connecting to proxy failed!");
                }
            }
            catch (Exception)
            {
                // Every failure path here closes the socket before telling the owner.
                prfSocket.remoteSocket.Close();
                OnProxyConnectFailed(prfSocket);
            }
        }

        /// <summary>
        /// The client has the data: count it and post the next receive from the proxy.
        /// </summary>
        private void OnDataToClientSended(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                // The byte count from EndSend goes to the received statistics, since this is proxy
                // data now delivered to the client.
                prfSocket.statistics.UpdateReceived((uint)prfSocket.localSocket.EndSend(ar));
                prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length, SocketFlags.None, new AsyncCallback(OnDataFromProxy), prfSocket);
            }
            catch (Exception)
            {
                ProxyConnectionBroken(prfSocket);
            }
        }

        /// <summary>
        /// Sends the server buffer to the client; the buffer is reused only after the send is done.
        /// </summary>
        protected virtual void ApplyDataFromServer(ProfileSocket prfSocket)
        {
            try
            {
                prfSocket.localSocket.BeginSend(prfSocket.serverBuffer, 0, (int)prfSocket.nServerDataLen, SocketFlags.None, new AsyncCallback(OnDataToClientSended), prfSocket);
            }
            catch (Exception)
            {
                // A failure to start the send counts as the client side breaking.
                ClientConnectionBroken(prfSocket);
            }
        }

        /// <summary>
        /// Relay loop: each completed receive forwards the data to the client; the next receive on the
        /// same buffer is posted when the client has it, so a slow client holds the proxy back.
        /// </summary>
        protected virtual void OnDataFromProxy(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            // Returns without calling EndReceive, which also stops the relay loop for this
            // connection.
            if (prfSocket.sockState == ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING)     //closing flag - no reason to process
                return;

            try
            {
                int nResult = prfSocket.remoteSocket.EndReceive(ar);
                if (nResult <= 0)
                    throw new Exception("Connection with proxy server closed or error occured!");

                prfSocket.nServerDataLen = (uint)nResult;

                ApplyDataFromServer(prfSocket);
            }
            catch (Exception)
            {
                ProxyConnectionBroken(prfSocket);
            }
        }

        /// <summary>
        /// Starts the proxy-to-client relay by posting the first receive; later receives are posted
        /// by OnDataToClientSended.
        /// </summary>
        public virtual void ActivateBothConnection(ProfileSocket prfSocket)
        {
            try
            {
                prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length,
                                                 SocketFlags.None, new AsyncCallback(OnDataFromProxy), prfSocket);
            }
            catch
            {
                ProxyConnectionBroken(prfSocket);
            }
        }

        /// <summary>
        /// Last handshake step: stores the connect answer length and hands the buffer to
        /// ParseRequestAnswer.
        /// </summary>
        protected void OnProxyConnectAnswerReceived(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                int nResult = prfSocket.remoteSocket.EndReceive(ar);
                // A closed connection at this stage is handled as a broken connection, closing the
                // socket and raising OnProxyConnectionClosed, not as a failed connect.
                if (nResult <= 0)
                {
                    ProxyConnectionBroken(prfSocket);
                    return;
                }

                prfSocket.nServerDataLen = (uint)nResult;

                if (!ar.IsCompleted)
                {
                    while (!ar.IsCompleted) ar.AsyncWaitHandle.WaitOne(100, false);
                }

                ParseRequestAnswer(prfSocket);
            }
            catch (Exception)
            {
                OnProxyConnectFailed(prfSocket);
            }
        }

        /// <summary>
        /// Parses the auth answer, then sends the connect request and posts the receive that leads
        /// to OnProxyConnectAnswerReceived.
        /// </summary>
        protected void OnProxyAuthAnswerReceived(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                int nResult = prfSocket.remoteSocket.EndReceive(ar);
                if (nResult <= 0)
                {
                    OnProxyConnectFailed(prfSocket);
                    return;
                }

                prfSocket.nServerDataLen = (uint)nResult;

                if (!ar.IsCompleted)
                {
                    while (!ar.IsCompleted) ar.AsyncWaitHandle.WaitOne(200, false);
                }

                ParseAuthAnswer(prfSocket);

                PrepareConnectRequest(prfSocket);

                // The receive is posted right after the send starts; the send's own completion is
                // handled in OnDataSendComplete.
                SendDataToProxy(prfSocket);

                prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length,
                                SocketFlags.None, new AsyncCallback(OnProxyConnectAnswerReceived), prfSocket);
            }
            catch (Exception)
            {
                OnProxyConnectFailed(prfSocket);
            }
        }

        /// <summary>
        /// Starts with the auth step: when PrepareAuthRequest produces data, auth goes first and
        /// the connect request follows from OnProxyAuthAnswerReceived; otherwise the connect
        /// request is sent now.
        /// </summary>
        protected void SendConnectRequest(ProfileSocket prfSocket)
        {
            try
            {
                PrepareAuthRequest(prfSocket);
                if (prfSocket.nClientDataLen > 0)
                {
                    SendDataToProxy(prfSocket);
                    prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length, 
                                                        SocketFlags.None, new AsyncCallback(OnProxyAuthAnswerReceived), prfSocket);
                }
                else
                {
                    PrepareConnectRequest(prfSocket);

                    SendDataToProxy(prfSocket);

                    prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length, 
                                                        SocketFlags.None, new AsyncCallback(OnProxyConnectAnswerReceived), prfSocket);
                }
            }
            catch (Exception)
            {
                OnProxyConnectFailed(prfSocket);
            }
        }

        /// <summary>
        /// Hello answer callback: a closed connection fails the connect, otherwise the answer is
        /// parsed and the auth and connect stage follows.
        /// </summary>
        protected void OnProxyHelloAnswerReceived(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                int nResult = prfSocket.remoteSocket.EndReceive(ar);
                if (nResult <= 0)
                {
                    OnProxyConnectFailed(prfSocket);
                    return;
                }

                prfSocket.nServerDataLen = (uint)nResult;

                if (!ar.IsCompleted)
                {
                    while (!ar.IsCompleted) ar.AsyncWaitHandle.WaitOne(200, false);
                }

                ParseHelloAnswer(prfSocket);

                SendConnectRequest(prfSocket);
            }
            catch (Exception)
            {
                OnProxyConnectFailed(prfSocket);
            }
        }

        /// <summary>
        /// Entry point of the client handshake chain; when PrepareHelloRequest leaves
        /// nClientDataLen at 0 the hello round trip is skipped.
        /// </summary>
        protected virtual void SendHelloRequest(ProfileSocket prfSocket)
        {
            try
            {
                PrepareHelloRequest(prfSocket);
                if (prfSocket.nClientDataLen > 0)   //we have hello request
                {
                    SendDataToProxy(prfSocket);

                    prfSocket.remoteSocket.BeginReceive(prfSocket.serverBuffer, 0, prfSocket.serverBuffer.Length,
                                                        SocketFlags.None, new AsyncCallback(OnProxyHelloAnswerReceived), prfSocket);
                }
                else
                {
                    SendConnectRequest(prfSocket);
                }
            }
            catch (Exception)
            {
                OnProxyConnectFailed(prfSocket);
            }
        }
        
        /// <summary>
        /// Sends the nClientDataLen bytes of clientBuffer to the proxy, both for handshake requests
        /// and for relayed client data; on a closing connection the data is dropped and only
        /// logged.
        /// </summary>
        public virtual void SendDataToProxy(ProfileSocket prfSocket)
        {
            try
            {
                if (prfSocket.sockState == ProfileSocket.SOCKET_STATE.SOCKET_STATE_CLOSING)     //closing flag - no reason to process
                {
                    CoreLangExtensions.ToLog("[PROXY] Trying send data on closing socket. Ignoring. ConnectionID: {0}", prfSocket.connectionID);
                }
                else
                    prfSocket.remoteSocket.BeginSend(prfSocket.clientBuffer, 0, (int)prfSocket.nClientDataLen, 
                                                     SocketFlags.None, new AsyncCallback(OnDataSendComplete), prfSocket);
            }
            catch (Exception)
            {
                ProxyConnectionBroken(prfSocket);
                return;
            }
        }

        /// <summary>
        /// Completion of SendDataToProxy: during the open-proxy-connection state a send belongs to
        /// the handshake, so OnClientDataSended is not raised and a failure counts as a failed
        /// connect rather than a broken connection.
        /// </summary>
        protected virtual void OnDataSendComplete(IAsyncResult ar)
        {
            ProfileSocket prfSocket = ar.AsyncState as ProfileSocket;

            try
            {
                int nResult = prfSocket.remoteSocket.EndSend(ar);
                if (nResult <= 0)
                    throw new Exception(String.Format("Connection to proxy server lost or error occured: {0}", prfSocket.sockHandleInt));

                if (prfSocket.sockState != ProfileSocket.SOCKET_STATE.SOCKET_STATE_OPEN_PROXY_CONNECTION)   //connection data sended - ignore event
                    OnClientDataSended(prfSocket);
            }
            catch (Exception)
            {
                if (prfSocket.sockState == ProfileSocket.SOCKET_STATE.SOCKET_STATE_OPEN_PROXY_CONNECTION)
                    OnProxyConnectFailed(prfSocket);
                else
                    ProxyConnectionBroken(prfSocket);
            }
        }

        /// <summary>
        /// The remote socket may still be null here when no connect was ever started;
        /// OnProxyConnectionClosed is raised either way.
        /// </summary>
        public virtual void ProxyConnectionClose(ProfileSocket prfSocket)
        {
            if (prfSocket.remoteSocket != null) prfSocket.remoteSocket.Close();
            OnProxyConnectionClosed(prfSocket);
        }

        /// <summary>
        /// In the base class a broken proxy side and a broken client side both just close the proxy
        /// connection; subclasses can tell them apart.
        /// </summary>
        public virtual void ProxyConnectionBroken(ProfileSocket prfSocket)
        {
            ProxyConnectionClose(prfSocket);
        }

        public virtual void ClientConnectionBroken(ProfileSocket prfSocket)
        {
            ProxyConnectionClose(prfSocket);
        }

        public virtual void FlushBuffers() { }

        /// <summary>
        /// Protocol hooks, empty in the base class; the callers send clientBuffer up to
        /// nClientDataLen after each Prepare and call each Parse once nServerDataLen holds the
        /// answer length.
        /// </summary>
        protected virtual void PrepareHelloRequest(ProxySocket prfSocket) { }
        protected virtual void ParseHelloAnswer(ProxySocket prfSocket) { }
        protected virtual void PrepareAuthRequest(ProxySocket prfSocket) { }
        protected virtual void ParseAuthAnswer(ProxySocket prfSocket) { }
        protected virtual void PrepareConnectRequest(ProxySocket prfSocket) { }
        protected virtual void ParseRequestAnswerForChecker(ProxySocket prfSocket) { }
        /// <summary>
        /// The base version accepts any connect answer and reports the connection as established.
        /// </summary>
        protected virtual void ParseRequestAnswer(ProfileSocket prfSocket) { OnProxyConnected(prfSocket); }

        public virtual void CloseSessions() { }
    }
}
