/*
 * Tests the named-pipe server without a real pipe client. It builds a payload the way the client
 * does, then passes it through the server's private RsaDecrypt and Decode by reflection. It checks
 * the one-time code rules separately. The last test redirects the console to catch the server
 * loop's log, then starts the server again with a stop file in place and waits for its private
 * isWaiting flag to fall.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using SELVEZA.Security;
using Totp;
using Xunit;

namespace SELVEZA.CredentialProvider.Tests
{
    public class PipeTests
    {
        [Fact]
        public void ClientPayloadGivesBackTheCredential()
        {
            // The OPT field carries the current 6-digit code for "alice", so decoding succeeds and
            // returns the three credential fields.
            var package = Receive(Encrypt(new CredentialPackage { Domain = "SELVEZA", Username = "alice", Password = "s3cret!", OPT = TotpValidator.GenerateCode("alice", 6) }));
            Assert.Equal(new[] { "SELVEZA", "alice", "s3cret!" }, new[] { package.Domain, package.Username, package.Password });

            // Decode is called by reflection, so the "not authenticated" exception comes back
            // wrapped in TargetInvocationException, and the test checks the inner exception's
            // message.
            var wrong = Assert.Throws<TargetInvocationException>(() => Receive(Encrypt(new CredentialPackage { Username = "alice", Password = "s3cret!", OPT = "12345678" })));
            Assert.Equal("not authenticated", wrong.InnerException.Message);
        }

        [Fact]
        public void TotpAcceptsOnlyTheCurrentCodeOfSixOrMoreDigits()
        {
            var code = TotpValidator.GenerateCode("alice", 6);
            Assert.True(TotpValidator.Validate("alice", code));
            // Only the sixth digit is changed, by adding 5 modulo 10, so it always differs: '3'
            // becomes '8' and '7' becomes '2'.
            Assert.False(TotpValidator.Validate("alice", code.Substring(0, 5) + (char)('0' + (code[5] - '0' + 5) % 10)));
            // A 5-digit code for the current moment is still refused.
            Assert.False(TotpValidator.Validate("alice", TotpValidator.GenerateCode("alice", 5)));
        }

        [Fact]
        public void ServerLoopGoesOnToThePipeWithoutTheFolderAndEndsOnAStopPipeFile()
        {
            // Read under the synchronized writer's lock, as the loop's thread writes to it.
            var log = new StringWriter();
            var writer = TextWriter.Synchronized(log);
            Func<string> logged = () => { lock (writer) return log.ToString(); };
            var console = Console.Out;
            // Console.SetOut affects the whole process, so the original writer is put back in
            // finally even if Start throws.
            Console.SetOut(writer);
            try
            {
                new NamedPipeServer().Start();
                // Polls up to 50 times at 100 ms, so the test waits at most about 5 seconds.
                for (int i = 0; i < 50 && !logged().Contains("C:NamedPipeServer.ServerLoop"); i++) Thread.Sleep(100);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("C:NamedPipeServer.ServerLoop", logged());
            // Without the folder, the loop is expected to reach the pipe without logging a
            // DirectoryNotFoundException.
            Assert.DoesNotContain("DirectoryNotFoundException", logged());

            var folder = Directory.CreateDirectory("c:/selveza/credential-provider/");
            File.WriteAllText(Path.Combine(folder.FullName, "stoppipe"), "");
            try
            {
                var server = new NamedPipeServer();
                server.Start();
                // isWaiting is private and read by reflection; the test expects it to turn false
                // once the loop sees the stoppipe file.
                var waiting = typeof(NamedPipeServer).GetField("isWaiting", BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < 50 && (bool)waiting.GetValue(server); i++) Thread.Sleep(100);
                Assert.False((bool)waiting.GetValue(server));
            }
            finally
            {
                Directory.Delete("c:", true);
            }
        }

        // As the VPN client: XML, base64, UTF-32, RSA-OAEP blocks with the public key, each reversed and base64-encoded.
        private static string Encrypt(CredentialPackage package)
        {
            var xml = new MemoryStream();
            new XmlSerializer(typeof(CredentialPackage)).Serialize(xml, package);
            // UTF-32 takes four bytes per character, so each 200-byte block carries 50 base64
            // characters.
            var bytes = Encoding.UTF32.GetBytes(Convert.ToBase64String(xml.ToArray()));
            var payload = new StringBuilder();
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(Encoding.UTF8.GetString(Convert.FromBase64String(Resources.PrivateKey)));
                // Re-importing only the public half ensures Encrypt uses the public key, as the
                // client does.
                rsa.FromXmlString(rsa.ToXmlString(false));
                for (int i = 0; i < bytes.Length; i += 200)
                {
                    // The true argument selects OAEP padding. Each ciphertext is as long as the
                    // key's modulus, so every block encodes to base64 of the same length.
                    var block = rsa.Encrypt(bytes.Skip(i).Take(200).ToArray(), true);
                    Array.Reverse(block);
                    payload.Append(Convert.ToBase64String(block));
                }
            }
            return payload.ToString();
        }

        // Through the server's own private RsaDecrypt and Decode.
        private static CredentialPackage Receive(string payload)
        {
            var server = new NamedPipeServer();
            // RsaDecrypt's result, the base64 text, is what Decode expects as its argument.
            var base64 = typeof(NamedPipeServer).GetMethod("RsaDecrypt", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, new object[] { payload });
            return (CredentialPackage)typeof(NamedPipeServer).GetMethod("Decode", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(server, new[] { base64 });
        }
    }
}
