// A stand-in for Windows Installer's session API, which only wraps msi.dll and so cannot run here.
// It holds the session's properties and feature requests, and writes each change to standard output
// as Windows Installer's log would.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    public enum InstallState
    {
        Local = 1
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Feature
    {
        private readonly string name;
        private InstallState requestState;

        public Feature(string name)
        {
            this.name = name;
        }

        public InstallState RequestState
        {
            get { return requestState; }
            set
            {
                requestState = value;
                Console.WriteLine("FEATURE REQUEST: " + name + " = " + value);
            }
        }
    }

    public class FeatureCollection
    {
        private readonly Dictionary<string, Feature> features = new Dictionary<string, Feature>();

        public Feature this[string name]
        {
            get
            {
                Feature feature;
                if (!features.TryGetValue(name, out feature))
                {
                    feature = new Feature(name);
                    features[name] = feature;
                }
                return feature;
            }
        }
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public Session()
        {
            Features = new FeatureCollection();
        }

        public FeatureCollection Features { get; private set; }

        // A property that was never set reads as "", as Windows Installer gives it.
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value;
                Console.WriteLine("PROPERTY CHANGE: " + property + " = '" + value + "'");
            }
        }

        public void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
