/*
 * Checks the string encryption helpers and server selection from an encrypted CSV of host, port
 * and subnet. Text must survive a round trip and must be refused when it was not encrypted. A
 * server is chosen when any given address falls in its subnet.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using FennoNo.SmartJobManager.Library;
using FennoNo.SmartJobManager.Library.ServerConfiguration;
using Xunit;

namespace FennoNo.SmartJobManager.Tests
{
    [Collection("Program")]
    public class CryptoAndServerSelectionTests
    {
        [Fact]
        public void EncryptedTextDecryptsAndPlainTextIsRefused()
        {
            var encrypted = "host,port,subnet".Encrypt(UniversalSettings.Entropy);

            Assert.NotEqual("host,port,subnet", encrypted);
            Assert.Equal("host,port,subnet", CryptoExtensions.Decrypt(encrypted, UniversalSettings.Entropy));
            Assert.ThrowsAny<Exception>(() => "host,port,subnet".Decrypt(UniversalSettings.Entropy));
            // A string that is not Encrypt output is expected to fail with a
            // CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => "aG9zdCxwb3J0".Decrypt(UniversalSettings.Entropy));
        }

        [Fact]
        public void ServerIsChosenBySubnetFromTheEncryptedCsv()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Host,Port,Subnet\nfirst.local,8443,10.1.0.0/16\nsecond.local,0,10.1.2.0/24\nthird.local,9443,192.168.5.0/24\n"
                .Encrypt(UniversalSettings.Entropy));
            var service = new ServerSelectionService();

            service.Initialize(file);

            // The header row is not counted as a server.
            Assert.Equal(3, service.Servers.Count);
            Assert.Equal("first.local", service.SelectServer(new[] { "10.1.2.3" }).Host);
            var third = service.SelectServer(new[] { "172.16.0.1", "192.168.5.7" });
            Assert.Equal("third.local", third.Host);
            Assert.Equal(9443, third.Port);
            Assert.Null(service.SelectServer(new[] { "172.16.0.1" }));
        }
    }
}
