using System;
using System.IO;
using TrueDesktopMod.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrueDesktopMod.Tests
{
    /// <summary>Runs the example host in a fresh base folder and collects everything it prints.</summary>
    public abstract class Play : IDisposable
    {
        protected readonly StringWriter Log = new StringWriter();
        protected readonly string Base = Directory.CreateTempSubdirectory("truedesktop").FullName;
        protected Host Host;

        protected Play() { Environment.SetEnvironmentVariable("TRUEDESKTOP_BASE", Base); }

        protected Host Start(bool warehouse = true)
        {
            Host = new Host(Log, warehouse);
            Host.Start();
            return Host;
        }

        /// <summary>Runs script lines and returns only what they printed.</summary>
        protected string Run(params string[] lines)
        {
            int from = Log.ToString().Length;
            foreach (var l in lines) Host.Run(l);
            return Log.ToString().Substring(from);
        }

        public void Dispose() { Directory.Delete(Base, true); }
    }
}
