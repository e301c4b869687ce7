// Stand-in for the AutoScript client and instrument: one simulated microscope per client, with no network behind it.
using System;
using System.Text.RegularExpressions;
using System.Threading;
using AutoScript.Libraries.SdbMicroscope.Structures;

namespace AutoScript.Clients
{
    public class SdbMicroscopeClient
    {
        private readonly object gate = new object();
        private CancellationTokenSource pending;
        internal string Address;

        public SdbMicroscopeClient()
        {
            Imaging = new Imaging(this);
            AutoFunctions = new AutoFunctions(this);
            Analysis = new Analysis(this);
            Service = new Service(this);
        }

        public Beams Beams { get; } = new Beams();
        public Detector Detector { get; } = new Detector();
        public Specimen Specimen { get; } = new Specimen();
        public Vacuum Vacuum { get; } = new Vacuum();
        public Imaging Imaging { get; }
        public AutoFunctions AutoFunctions { get; }
        public Analysis Analysis { get; }
        public Service Service { get; }

        /// <summary>
        /// Connect only checks for a non-empty host and a port from 1 to 65535 and records
        /// "host:port"; unlike the real client it opens no connection, and nothing here refuses
        /// calls made before it.
        /// </summary>
        public void Connect(string host, int port)
        {
            if (string.IsNullOrEmpty(host) || port < 1 || port > 65535)
                throw new ArgumentException("Cannot connect to '" + host + "' on port " + port + ".");
            Address = host + ":" + port;
        }

        public void Disconnect()
        {
            Address = null;
        }

        public bool TryAbortPendingCall()
        {
            lock (gate)
            {
                if (pending == null)
                    return false;
                pending.Cancel();
                pending = null;
                return true;
            }
        }

        // Runs a call in progress for the given time; TryAbortPendingCall ends it with an exception.
        internal void Run(double seconds)
        {
            // Each instrument call is a plain wait on the calling thread for its simulated
            // duration, and TryAbortPendingCall can cut it short; only the latest call is kept in
            // pending.
            using (var call = new CancellationTokenSource())
            {
                lock (gate)
                {
                    pending = call;
                }
                bool aborted = call.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(seconds));
                lock (gate)
                {
                    pending = null;
                }
                if (aborted)
                    throw new OperationCanceledException("The call was aborted.");
            }
        }
    }

    public class Setting<T>
    {
        private readonly Predicate<T> valid;
        private T value;

        internal Setting(T value, Predicate<T> valid)
        {
            this.value = value;
            this.valid = valid;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (!valid(value))
                    throw new ArgumentOutOfRangeException(nameof(value), value, "Outside the instrument's range.");
                this.value = value;
            }
        }
    }

    public class Beams
    {
        public ElectronBeam ElectronBeam { get; } = new ElectronBeam();
    }

    public class ElectronBeam
    {
        public bool IsOn { get; private set; }
        public bool IsBlanked => !IsOn;
        public Setting<double> HighVoltage { get; } = new Setting<double>(20000, v => v >= 200 && v <= 30000);
        public Setting<double> WorkingDistance { get; } = new Setting<double>(0.010, Positive);
        public Setting<double> HorizontalFieldWidth { get; } = new Setting<double>(127e-6, Positive);
        public Scanning Scanning { get; } = new Scanning();

        public void TurnOn()
        {
            IsOn = true;
        }

        public void TurnOff()
        {
            IsOn = false;
        }

        internal static bool Positive(double value) => value > 0 && double.IsFinite(value);
    }

    public class Scanning
    {
        public Setting<string> Resolution { get; } = new Setting<string>("1536x1024",
            v => v != null && Regex.IsMatch(v, @"^[1-9]\d{0,4}x[1-9]\d{0,4}$"));
        public ScanningMode Mode { get; } = new ScanningMode();
    }

    public class ScanningMode
    {
        internal string Value = "FullFrame";

        public void SetFullFrame()
        {
            Value = "FullFrame";
        }

        public void SetReducedArea()
        {
            Value = "ReducedArea";
        }

        public void SetExternal()
        {
            Value = "External";
        }
    }

    public class Detector
    {
        public Setting<double> Contrast { get; } = new Setting<double>(0.5, v => v >= 0 && v <= 1);
        public Setting<double> Brightness { get; } = new Setting<double>(0.5, v => v >= 0 && v <= 1);
    }

    public class Specimen
    {
        public Stage Stage { get; } = new Stage();
    }

    public class Stage
    {
        private readonly StagePosition position = new StagePosition { X = 0, Y = 0, Z = 0, R = 0, T = 0 };

        public StagePosition CurrentPosition => new StagePosition
        {
            X = position.X, Y = position.Y, Z = position.Z, R = position.R, T = position.T
        };

        public void AbsoluteMove(StagePosition target)
        {
            position.X = target.X ?? position.X;
            position.Y = target.Y ?? position.Y;
            position.Z = target.Z ?? position.Z;
            position.R = target.R ?? position.R;
            position.T = target.T ?? position.T;
        }
    }

    public class Vacuum
    {
        internal VacuumSettings Chamber = new VacuumSettings { Mode = "HighVacuum" };

        public void Pump(VacuumSettings settings)
        {
            bool low = settings.Mode == "LowVacuum" && settings.Pressure > 0 && !string.IsNullOrEmpty(settings.Gas);
            if (settings.Mode != "HighVacuum" && !low)
                throw new ArgumentException("The chamber cannot pump to these settings.");
            Chamber = settings;
        }
    }

    public class Service
    {
        internal Service(SdbMicroscopeClient client)
        {
            string version = typeof(SdbMicroscopeClient).Assembly.GetName().Version.ToString();
            AutoScript = new AutoScriptService(version, version + "-stand-in");
            System = new SystemInfo(client);
        }

        public AutoScriptService AutoScript { get; }
        public SystemInfo System { get; }
    }

    public class AutoScriptService
    {
        internal AutoScriptService(string client, string server)
        {
            Client = new VersionInfo(client);
            Server = new VersionInfo(server);
        }

        public VersionInfo Client { get; }
        public VersionInfo Server { get; }
    }

    public class VersionInfo
    {
        internal VersionInfo(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }

    public class SystemInfo
    {
        private readonly SdbMicroscopeClient client;

        internal SystemInfo(SdbMicroscopeClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Name is a fixed string and SerialNumber is built from the recorded address, where the
        /// real client reports the connected instrument's own values.
        /// </summary>
        public string Name => "AutoScript stand-in SEM";
        public string Version => "stand-in " + client.Service.AutoScript.Server.Version;
        public string SerialNumber => "STAND-IN-" + client.Address;
    }
}
