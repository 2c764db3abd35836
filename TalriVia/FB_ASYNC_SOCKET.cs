/*
 * Base for an asynchronous socket event object that carries its socket, last socket error and SSL
 * certificate, with abstract session start, end and connected check.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace TalriVia {
public abstract class FB_ASYNC_SOCKET : SocketAsyncEventArgs {
    public Socket        socket;
    public SocketError   socket_error;
    public X509Certificate ssl_certificate;

    public abstract bool is_socket_connected { get; }

    public abstract void start_async_session (Socket socket_if_start_of_session);
    public abstract void end_async_session ();
	
} // FB_ASYNC_SOCKET
	
} // namespace
