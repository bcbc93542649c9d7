// Stands in for Windows' WMI (System.Management) where there is none: a class's instances live in
// <class>.json, an array of objects, in the folder that WMI_STUB_DIR names, else the current one.
// EnableStatic is the one method it carries out, by writing that file back.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal JsonObject m_properties = new JsonObject();

        public object this[string propertyName]
        {
            get => m_properties[propertyName] switch
            {
                JsonArray array => array.Select(item => (string)item).ToArray(),
                JsonValue value when value.GetValueKind() != JsonValueKind.String => (bool)value,
                var node => (string)node
            };
            set => m_properties[propertyName] = JsonSerializer.SerializeToNode(value);
        }

        // Plain JSON holds nothing to release; here for callers that dispose, as on WMI.
        public void Dispose()
        {
        }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string m_file;
        internal JsonArray m_instances;

        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (methodName != "EnableStatic")
                throw new NotSupportedException(methodName);
            m_properties["IPAddress"] = inParameters.m_properties["IPAddress"].DeepClone();
            m_properties["IPSubnet"] = inParameters.m_properties["SubnetMask"].DeepClone();
            // Written aside and moved in, so that a reader never sees half a file.
            File.WriteAllText(m_file + ".tmp", m_instances.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(m_file + ".tmp", m_file, true);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal List<ManagementObject> m_objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator() => m_objects.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementBaseObject
    {
        private string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("WMI_STUB_DIR") ?? ".", m_path + ".json");
            JsonArray instances = JsonNode.Parse(File.ReadAllText(file)).AsArray();
            ManagementObjectCollection collection = new ManagementObjectCollection();
            foreach (JsonObject instance in instances)
                collection.m_objects.Add(new ManagementObject { m_properties = instance, m_file = file, m_instances = instances });
            return collection;
        }
    }
}
