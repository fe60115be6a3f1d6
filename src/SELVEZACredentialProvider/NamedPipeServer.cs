/*
 * Listens on a per-session named pipe for one encrypted credential message per connection and
 * raises it to subscribers as a NetworkCredential. Start runs ServerLoop on a task, and each pass
 * creates a pipe and waits for either a client or cancellation. OpenStream then reads the message,
 * RsaDecrypt turns its RSA blocks into base64 text, and Decode deserializes that text and checks
 * its TOTP code. A connected client gets a UTF-8 reply whether these steps succeed or fail. The
 * isWaiting flag and the pipeCancellation token are shared by Start, Stop and the loop.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Xml.Serialization;

using SELVEZA.Security;
using Totp;

namespace SELVEZA.CredentialProvider
{
    public class NamedPipeServer : IDisposable
    {
        #region fields

        /// <summary>
        /// Invoked as soon as a client connects, before any data is read.
        /// </summary>
        private EventHandler onConnected;

        /// <summary>
        /// Invoked only after the credential has been decrypted and has passed the TOTP check.
        /// </summary>
        private IncomingCredentialHandler onCallToProvider;

        /// <summary>
        /// Start creates a new one each time; Stop cancels it, which makes ServerLoop's WaitAny
        /// return index 1 and ends the loop.
        /// </summary>
        private CancellationTokenSource pipeCancellation;

        /// <summary>
        /// True from Start until ServerLoop exits, so a second Start while the loop runs does
        /// nothing; only the loop resets it, not Stop.
        /// </summary>
        private bool isWaiting;

        #endregion

        #region events

        /// <summary>
        /// Occurs when pipe is connected
        /// </summary>
        public event EventHandler BeginIncomingCredential
        {
            add { System.Threading.Interlocked.Exchange<EventHandler>(ref onConnected, (EventHandler)Delegate.Combine(onConnected, value)); }
            remove { System.Threading.Interlocked.Exchange<EventHandler>(ref onConnected, (EventHandler)Delegate.Remove(onConnected, value)); }
        }

        /// <summary>
        /// Occurs when pipe client has sent a credential
        /// </summary>
        public event IncomingCredentialHandler EndIncomingCredential
        {
            add { System.Threading.Interlocked.Exchange<IncomingCredentialHandler>(ref onCallToProvider, (IncomingCredentialHandler)Delegate.Combine(onCallToProvider, value)); }
            remove { System.Threading.Interlocked.Exchange<IncomingCredentialHandler>(ref onCallToProvider, (IncomingCredentialHandler)Delegate.Remove(onCallToProvider, value)); }
        }

        #endregion

        #region methods

        /// <summary>
        /// Starts the server loop
        /// </summary>
        public void Start()
        {
            if (this.isWaiting == true)
                return;

            Logger.Write($"Creating server");

            this.pipeCancellation = new CancellationTokenSource();
            this.isWaiting = true;

            Task.Factory.StartNew(ServerLoop, this.pipeCancellation.Token);
        }

        /// <summary>
        /// Cancels the server loop
        /// </summary>
        public void Stop()
        {
            Logger.Write(null);
            this.pipeCancellation?.Cancel();
        }

        private void OpenStream(NamedPipeServerStream pipeServer)
        {
            string result = string.Empty;
            try
            {
                // Connected
                onConnected?.Invoke(this, EventArgs.Empty);

                // Read client data
                var encrypted = ReadClientData(pipeServer);
                var base64 = RsaDecrypt(encrypted);
                var credential = Decode(base64);

                // Initialize callback to CredentialHandler
                this.onCallToProvider?.Invoke(this, new NetworkCredential(credential.Username, credential.Password, credential.Domain));
                result = "success";
            }
            catch (Exception err)
            {
                Logger.Write($"error: {err}");
                // Any failure in reading, decryption, the TOTP check or a subscriber becomes the
                // reply text, e.g. "not authenticated".
                result = err.Message;
            }
            finally
            {
                // The reply is written in finally so the client gets an answer on both paths; an
                // exception from this write escapes to ServerLoop's catch.
                Logger.Write($"write: "+ result);

                var bytes = Encoding.UTF8.GetBytes(result);
                pipeServer.Write(bytes, 0, bytes.Length);
                pipeServer.Flush();
            }
        }

        private string ReadClientData(NamedPipeServerStream pipeServer)
        {
            string encrypted = string.Empty;
            // In message mode a message longer than 1024 bytes arrives over several reads, which
            // are concatenated until IsMessageComplete is true or a read returns 0.
            var readBuffer = new byte[1024];
            int readdata = 0;
            do
            {
                readdata = pipeServer.Read(readBuffer, 0, readBuffer.Length);
                if (readdata > 0)
                {
                    encrypted += Encoding.UTF8.GetString(readBuffer, 0, readdata);
                }
            } while (!pipeServer.IsMessageComplete && readdata > 0);

            return encrypted;
        }

        /// <summary>
        /// RSA Decryption
        /// </summary>
        /// <param name="data">Encrypted Credential</param>
        /// <returns></returns>
        private string RsaDecrypt(string data)
        {
            ArrayList list = new ArrayList();
            using (var rsaservice = new RSACryptoServiceProvider())
            {
                rsaservice.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(Resources.PrivateKey)));
                // Fragment size is the padded base64 length of one RSA block of KeySize/8 bytes;
                // for a 2048-bit key, 256 bytes gives 256/3=85 with remainder 1, so 85*4+4=344
                // characters.
                var frgmtsize = (rsaservice.KeySize / 8) % 3 != 0 ? (((rsaservice.KeySize / 8) / 3) * 4) + 4 : ((rsaservice.KeySize / 8) / 3) * 4;

                // Integer division means the input should be an exact run of fragments; trailing
                // characters shorter than one fragment are not decrypted.
                for (int i = 0, frgmt = data.Length / frgmtsize; i < frgmt; i++)
                {
                    byte[] decryptdata = Convert.FromBase64String(data.Substring(frgmtsize * i, frgmtsize));
                    // Each block's bytes are reversed before OAEP decryption, so the sender must
                    // produce blocks in reversed byte order.
                    Array.Reverse(decryptdata);
                    list.AddRange(rsaservice.Decrypt(decryptdata, true));
                }
            }
            // The joined plaintext is read as UTF-32, and the resulting text is itself base64 for
            // Decode.
            return Encoding.UTF32.GetString(list.ToArray(typeof(byte)) as byte[]);
        }

        private CredentialPackage Decode(string data)
        {
            CredentialPackage package = null;
            using (var stream = new MemoryStream(Convert.FromBase64String(data)))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(CredentialPackage));
                package = (CredentialPackage)serializer.Deserialize(stream);
            }

            // Rejects a missing package or one whose OPT code does not validate for its Username;
            // the exception message becomes the pipe reply.
            if(package == null || !TotpValidator.Validate(package.Username, package.OPT, 1))
            {
                throw new Exception("not authenticated");
            }
            Logger.Write("Credential found, Style:" + package.Domain + "\\" + package.Username);
            return package;
        }

        #endregion

        /// <summary>
        /// Close all resources
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        private void ServerLoop()
        {
            do
            {
                try
                {
                    // show files c:/selveza/credential-provider/ that starts with 'stoppipe'
                    var files = !Directory.Exists("c:/selveza/credential-provider/") ? new string[0] : Directory.GetFiles("c:/selveza/credential-provider/").Where(f => Path.GetFileName(f).StartsWith("stoppipe", StringComparison.InvariantCultureIgnoreCase)).ToArray();
                    // If any file in that folder has a name starting with "stoppipe" (ignoring
                    // case), the loop stops at the start of this pass, before a new pipe is
                    // created.
                    if (files.Length > 0)
                    {
                        Logger.Write($"Server loop has ended. Cancel request was made by user based on file found: " + string.Join(",", files) + ".");
                        this.isWaiting = false;
                        return;
                    }

                    // Creating Access Control list so Credential Provider can access the pipe from the system session
                    PipeAccessRule rule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);
                    PipeSecurity ps = new PipeSecurity();
                    ps.AddAccessRule(rule);

                    // The name carries the current session ID, e.g. CredentialProviderPipe_1 in
                    // session 1; message mode matches ReadClientData's IsMessageComplete loop, and
                    // asynchronous mode allows BeginWaitForConnection.
                    using (var pipeServer = new NamedPipeServerStream(string.Format("CredentialProviderPipe_{0}", Process.GetCurrentProcess().SessionId), PipeDirection.InOut, -1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, ps))
                    {
                        var waitPipeEvent = new AutoResetEvent(false);

                        Logger.Write($"Waiting for data");
                        pipeServer.BeginWaitForConnection(asyncResult =>
                        {
                            // pipeCancellation was called
                            if (!this.pipeCancellation.IsCancellationRequested)
                            {
                                // When cancellation is already requested, the callback skips
                                // EndWaitForConnection and never signals, so the cancellation
                                // handle wins WaitAny.
                                pipeServer.EndWaitForConnection(asyncResult);
                                waitPipeEvent.Set();

                                Logger.Write($"Client connected");
                            }
                        }, null);

                        int i = WaitHandle.WaitAny(new[] { waitPipeEvent, this.pipeCancellation.Token.WaitHandle });
                        if (i == 1)
                        {
                            Logger.Write($"Server loop has ended. Cancel request was made in pipe.");
                            this.isWaiting = false;
                            return;
                        }

                        // Each pipe instance handles exactly one exchange; leaving the using block
                        // disposes it, and the next pass creates a fresh one.
                        this.OpenStream(pipeServer);
                    }
                }
                catch (Exception err)
                {
                    Logger.Write($"Exception waiting for credentials: {err}");
                    // A failed pass is logged and retried after a five-second pause, as long as
                    // isWaiting stays true.
                    Thread.Sleep(5000);
                }
            }
            while (this.isWaiting);

            Logger.Write($"Server loop has ended. Isn't waiting to connection");
        } // ServerLoop
    } // NamedPipeServer
} // namespace SELVEZA.CredentialProvider
