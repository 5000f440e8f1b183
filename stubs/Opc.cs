// Stand-in for the OPC Foundation's .NET API, namespace Opc, which no registry here serves.
// Written from its callers in this project (Converter, CItem, COpcDaServer), called members only.
using System;
using System.Net;
using System.Xml;

namespace Opc
{
    public class ItemIdentifier
    {
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
    }

    // a result code, known by its name; every name that doesn't start with E_ is a success
    public class ResultID
    {
        public static readonly ResultID S_OK = new ResultID("S_OK");
        public static readonly ResultID S_FALSE = new ResultID("S_FALSE");
        public static readonly ResultID E_FAIL = new ResultID("E_FAIL");
        public static readonly ResultID E_OUTOFMEMORY = new ResultID("E_OUTOFMEMORY");
        public static readonly ResultID E_NETWORK_ERROR = new ResultID("E_NETWORK_ERROR");

        public class Da
        {
            public static readonly ResultID E_BADTYPE = new ResultID("E_BADTYPE");
            public static readonly ResultID E_UNKNOWN_ITEM_NAME = new ResultID("E_UNKNOWNITEMNAME");
            public static readonly ResultID E_UNKNOWN_ITEM_PATH = new ResultID("E_UNKNOWNITEMPATH");
            public static readonly ResultID E_INVALID_ITEM_NAME = new ResultID("E_INVALIDITEMNAME");
            public static readonly ResultID E_INVALID_ITEM_PATH = new ResultID("E_INVALIDITEMPATH");
            public static readonly ResultID E_INVALID_FILTER = new ResultID("E_INVALIDFILTER");
            public static readonly ResultID S_UNSUPPORTEDRATE = new ResultID("S_UNSUPPORTEDRATE");
            public static readonly ResultID E_RANGE = new ResultID("E_RANGE");
            public static readonly ResultID S_CLAMP = new ResultID("S_CLAMP");
            public static readonly ResultID E_INVALID_PID = new ResultID("E_INVALIDPID");
            public static readonly ResultID S_DATAQUEUEOVERFLOW = new ResultID("S_DATAQUEUEOVERFLOW");
            public static readonly ResultID E_READONLY = new ResultID("E_READONLY");
            public static readonly ResultID E_WRITEONLY = new ResultID("E_WRITEONLY");
        }

        public ResultID(string name) : this(new XmlQualifiedName(name))
        {
        }

        public ResultID(XmlQualifiedName name)
        {
            Name = name;
        }

        public XmlQualifiedName Name { get; private set; }

        public bool Succeeded()
        {
            return !Name.Name.StartsWith("E_");
        }

        public static bool operator ==(ResultID a, ResultID b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            return a.Name == b.Name;
        }

        public static bool operator !=(ResultID a, ResultID b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return this == obj as ResultID;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    public class ResultIDException : Exception
    {
        public ResultIDException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class ConnectFailedException : ResultIDException
    {
        public ConnectFailedException(Exception e) : base("Could not connect to server.", e)
        {
        }
    }

    public class AccessDeniedException : ResultIDException
    {
        public AccessDeniedException(Exception e) : base("The server refused the connection.", e)
        {
        }
    }

    public class NotConnectedException : ResultIDException
    {
        public NotConnectedException() : base("The server is not connected.", null)
        {
        }
    }

    // credentials and proxy for a connection
    public class ConnectData : ICredentials
    {
        private NetworkCredential m_Credential;
        private IWebProxy m_Proxy;

        public ConnectData(NetworkCredential credential, IWebProxy proxy = null)
        {
            m_Credential = credential;
            m_Proxy = proxy;
        }

        public NetworkCredential GetCredential(Uri uri, string authenticationType)
        {
            return m_Credential;
        }

        public IWebProxy GetProxy()
        {
            return m_Proxy != null ? m_Proxy : new WebProxy();
        }
    }

    public class URL
    {
        private UriBuilder m_Url;

        public URL(string url)
        {
            m_Url = new UriBuilder(url);
        }

        public int Port
        {
            get { return m_Url.Port; }
            set { m_Url.Port = value; }
        }

        public override string ToString()
        {
            return m_Url.Uri.ToString();
        }
    }

    // the system types of OPC values
    public class Type
    {
        public static readonly System.Type DATETIME = typeof(DateTime);
        public static readonly System.Type STRING = typeof(string);
        public static readonly System.Type ARRAY_DATETIME = typeof(DateTime[]);
        public static readonly System.Type ARRAY_STRING = typeof(string[]);
    }
}
