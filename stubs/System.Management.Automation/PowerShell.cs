// Replacement for Windows PowerShell's System.Management.Automation, which ships only with
// Windows: it holds only what the launcher calls and hands the script to PowerShell 7's pwsh.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions
    {
        UseCurrentThread
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        public Runspace()
        {
            SessionStateProxy = new SessionStateProxy();
        }

        public ApartmentState ApartmentState { get; set; }

        public PSThreadOptions ThreadOptions { get; set; }

        public SessionStateProxy SessionStateProxy { get; private set; }

        /// <summary>
        /// Open does nothing in this stub, whereas the real Runspace.Open opens the runspace before
        /// commands can run in it.
        /// </summary>
        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }

    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>();

        public SessionStateProxy()
        {
            Path = new PathIntrinsics();
        }

        public PathIntrinsics Path { get; private set; }

        public void SetVariable(string name, object value)
        {
            Variables[name] = value;
        }
    }
}

namespace System.Management.Automation
{
    public class PathIntrinsics
    {
        internal string Location = Environment.CurrentDirectory;

        public void SetLocation(string path)
        {
            Location = path;
        }
    }

    public class PSDataStreams
    {
        /// <summary>
        /// Errors are plain message strings here, unlike the real PSDataStreams.Error, which
        /// collects ErrorRecord objects.
        /// </summary>
        public readonly List<string> Error = new List<string>();
    }

    public class PowerShell : IDisposable
    {
        private readonly StringBuilder commands = new StringBuilder();
        private readonly StringBuilder parameters = new StringBuilder();

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; private set; }

        public bool HadErrors
        {
            get { return Streams.Error.Count > 0; }
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddScript(string script)
        {
            commands.Append("& ([scriptblock]::Create(" + Literal(script) + "))");
            return this;
        }

        public PowerShell AddParameter(string name, object value)
        {
            parameters.Append(name + " = " + Literal(value) + "; ");
            return this;
        }

        // Runs the script in pwsh with the runspace's location and variables: its output goes to
        // this process's output, each error record comes back on stderr ended by a NUL character,
        // and an error that stops the script comes last with exit code 1.
        public void Invoke()
        {
            // Unlike the real Invoke, which returns the pipeline output as a collection, this one
            // returns nothing and never reads the runspace's ApartmentState or ThreadOptions.
            var state = Runspace.SessionStateProxy;
            var wrapper = new StringBuilder("Set-Location -LiteralPath " + Literal(state.Path.Location) + "\n");
            foreach (var variable in state.Variables)
            {
                wrapper.Append("Set-Variable -Name " + variable.Key + " -Value " + Literal(variable.Value) + "\n");
            }

            wrapper.Append("$stubParameters = @{ " + parameters + "}\n");
            wrapper.Append("try { " + commands + " @stubParameters 2>&1 | ForEach-Object { if ($_ -is [System.Management.Automation.ErrorRecord]) { [Console]::Error.Write(\"$_`0\") } else { $_ } } }\n");
            wrapper.Append("catch { [Console]::Error.Write(\"$_\"); exit 1 }\n");

            var start = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -OutputFormat Text -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapper.ToString())));
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.StandardErrorEncoding = Encoding.UTF8;
            using (var process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEnd().Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(errors.LastOrDefault() ?? "pwsh: code de sortie " + process.ExitCode);
                }

                Streams.Error.AddRange(errors);
            }
        }

        public void Dispose()
        {
        }

        private static string Literal(object value)
        {
            if (value is bool flag)
            {
                return flag ? "$true" : "$false";
            }

            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToString(value)));
            return "([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + base64 + "')))";
        }
    }
}
