// A stand-in for the host's kernel API (UBIK.Kernel, UBIK.Interface, UBIK.Interface.Scanner,
// UBIK.Injection): the host that loads the plug-ins can't be had, so this keeps its proxies in
// memory and holds only the members that the plug-ins call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UBIK.Interface;

namespace UBIK.Injection
{
    public interface IUbikPlugin
    {
    }
}

namespace UBIK.Interface.Scanner
{
    public interface IProxyScanner
    {
    }
}

namespace UBIK.Kernel
{
    public static class UBIKKernel
    {
        public static void LogDebugOutput(MethodBase method, int code, string message, object sender)
        {
            Log("DEBUG", code, sender, message);
        }

        public static void LogWarning(MethodBase method, int code, object sender, string message)
        {
            Log("WARNING", code, sender, message);
        }

        public static void LogException(int code, object sender, Exception e)
        {
            Log("EXCEPTION", code, sender, e.ToString());
        }

        private static void Log(string level, int code, object sender, string message)
        {
            Console.Error.WriteLine($"{level} {code} {sender?.GetType().Name}: {message}");
        }
    }

    public class UBIKEnvironment
    {
        private readonly ProxyManager _proxyManager = new ProxyManager();

        public ProxyManager GetProxyManager()
        {
            return _proxyManager;
        }
    }

    public class UBIKClassList<T> : List<T>
    {
        public bool SaveAllItems()
        {
            bool saved = true;
            foreach (T item in this)
            {
                saved &= item is Proxy proxy && proxy.Environment.GetProxyManager().Save(proxy);
            }
            return saved;
        }
    }
}

namespace UBIK.Interface
{
    using UBIK.Interface.Scanner;
    using UBIK.Kernel;

    public interface IInterfaceExecutor
    {
        IList<ProxyUpdateInformationBase> Execute();
    }

    public abstract class InterfaceExecutionBase
    {
        public UBIKEnvironment Environment { get; private set; }
        public IEnumerable<MetaProxy> TargetMetaProxies { get; set; }

        protected InterfaceExecutionBase(UBIKEnvironment environment)
        {
            Environment = environment;
        }

        public abstract IList<ProxyUpdateInformationBase> Execute();

        protected abstract IProxyScanner GetProxyScannerInstance(MetaProxy metaProxy);
    }

    public class MetaProperty
    {
        public string Name { get; set; }
    }

    public class MetaProxy
    {
        public UBIKEnvironment Environment { get; private set; }
        public string Name { get; private set; }
        public ISet<string> PropertyNames { get; private set; }
        public ISet<string> KeyNames { get; private set; }

        public MetaProxy(UBIKEnvironment environment, string name, IEnumerable<string> propertyNames, IEnumerable<string> keyNames)
        {
            Environment = environment;
            Name = name;
            KeyNames = new HashSet<string>(keyNames);
            PropertyNames = new HashSet<string>(propertyNames.Concat(KeyNames));
        }

        public UBIKClassList<MetaProperty> ExternalPrimaryKeys()
        {
            var keys = new UBIKClassList<MetaProperty>();
            keys.AddRange(KeyNames.Select(name => new MetaProperty { Name = name }));
            return keys;
        }

        public Proxy CreateNewInstance()
        {
            return CreateNewInstance(Guid.NewGuid());
        }

        public Proxy CreateNewInstance(Guid guid)
        {
            return new Proxy(this, guid);
        }
    }

    public enum ProxyImportStatus
    {
        NEW,
        FAILED,
    }

    public class Proxy
    {
        public Guid Guid { get; private set; }
        public MetaProxy MetaProxy { get; private set; }
        public UBIKEnvironment Environment { get { return MetaProxy.Environment; } }
        public SortedDictionary<string, object> Values { get; private set; } = new SortedDictionary<string, object>();
        public ProxyImportStatus ImportStatus { get; set; }
        internal bool Stored { get; set; }
        internal bool Changed { get; set; }

        public Proxy(MetaProxy metaProxy, Guid guid)
        {
            MetaProxy = metaProxy;
            Guid = guid;
        }

        public bool TrySetImportValue<T>(string name, T value, DateTime? ts)
        {
            if (!MetaProxy.PropertyNames.Contains(name))
            {
                return false;
            }
            if (!Values.TryGetValue(name, out object old) || !Equals(old, value))
            {
                Values[name] = value;
                Changed = true;
            }
            return true;
        }

        public bool IsSaved()
        {
            return Stored && !Changed;
        }

        public bool AllowStatusChange(ProxyImportStatus status)
        {
            return true;
        }
    }

    public interface IExternalPrimaryKey
    {
        string Name { get; }
        object Value { get; }
    }

    public class ExternalPrimaryKey<T> : IExternalPrimaryKey
    {
        public string Name { get; private set; }
        public T Value { get; private set; }
        object IExternalPrimaryKey.Value { get { return Value; } }

        public ExternalPrimaryKey(string name, T value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// The store of saved proxies, by GUID.
    /// </summary>
    public class ProxyManager
    {
        private readonly Dictionary<Guid, Proxy> _stored = new Dictionary<Guid, Proxy>();

        public bool TryLoadProxy(Guid guid, ref Proxy proxy)
        {
            return _stored.TryGetValue(guid, out proxy);
        }

        public bool TryLoadProxyExt(MetaProxy metaProxy, IExternalPrimaryKey[] keys, bool createIfMissing, out Proxy proxy)
        {
            proxy = _stored.Values.FirstOrDefault(p => p.MetaProxy == metaProxy && keys.All(k => p.Values.TryGetValue(k.Name, out object v) && Equals(v, k.Value)));
            if (proxy == null && createIfMissing)
            {
                proxy = metaProxy.CreateNewInstance();
                foreach (var key in keys)
                {
                    proxy.TrySetImportValue(key.Name, key.Value, null);
                }
            }
            return proxy != null;
        }

        public Proxy FindOrPrepareProxy(MetaProxy metaProxy, IExternalPrimaryKey[] keys)
        {
            TryLoadProxyExt(metaProxy, keys, true, out Proxy proxy);
            return proxy;
        }

        /// <summary>
        /// Stores the proxy; fails when another stored proxy of its meta proxy has the same
        /// external-key values.
        /// </summary>
        internal bool Save(Proxy proxy)
        {
            var keys = proxy.MetaProxy.KeyNames;
            if (keys.Count > 0 && _stored.Values.Any(p => p != proxy && p.MetaProxy == proxy.MetaProxy && keys.All(k => Equals(p.Values.GetValueOrDefault(k), proxy.Values.GetValueOrDefault(k)))))
            {
                return false;
            }
            _stored[proxy.Guid] = proxy;
            proxy.Stored = true;
            proxy.Changed = false;
            return true;
        }
    }

    public class ProxyUpdateInformationBase
    {
        public ProxyImportStatus Status { get; set; }
        public bool Successfull { get; set; }
    }

    public class ProxyUpdateInformation : ProxyUpdateInformationBase
    {
        public Proxy Proxy { get; private set; }

        public ProxyUpdateInformation(Proxy proxy)
        {
            Proxy = proxy;
        }
    }
}
