using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using LorreTro.VirtualFirewall.vFWWCFLibrary;

namespace LorreTro.Tests
{
    /// <summary>
    /// Starts vFWServiceHost.exe under Mono, as the README does, and opens a client at the address
    /// it prints.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// The folder of the test assembly, where the host and its files are built.
        /// </summary>
        public static readonly string Directory = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);

        private Process host;
        private ChannelFactory<ISecurityManagerService> factory;

        /// <summary>
        /// Initializes a new instance of the <see cref="HostFixture"/> class and starts the host.
        /// </summary>
        public HostFixture()
        {
            Start();
        }

        /// <summary>
        /// Gets the address the host printed.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Gets the client of the running host.
        /// </summary>
        public ISecurityManagerService Client { get; private set; }

        /// <summary>
        /// Stops the host and starts it again.
        /// </summary>
        public void Restart()
        {
            Dispose();
            Start();
        }

        /// <summary>
        /// Stops the host by pressing Enter.
        /// </summary>
        public void Dispose()
        {
            factory.Close();
            host.StandardInput.WriteLine();
            host.WaitForExit();
        }

        private void Start()
        {
            host = Process.Start(new ProcessStartInfo("mono", Path.Combine(Directory, "vFWServiceHost.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Directory
                });
            Address = host.StandardOutput.ReadLine();
            factory = new ChannelFactory<ISecurityManagerService>(new BasicHttpBinding(), Address);
            Client = factory.CreateChannel();
        }
    }
}
