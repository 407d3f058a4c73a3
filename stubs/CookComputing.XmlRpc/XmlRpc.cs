// Small working replacement for the client side of XML-RPC.NET (CookComputing.XmlRpc), which no
// registry serves. It holds only what ITrac.cs and Provider.cs use: a proxy for an interface whose
// methods carry [XmlRpcMethod], each call a real XML-RPC methodCall POSTed over HTTP.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    public interface IXmlRpcProxy
    {
        string Url { get; set; }
        string UserAgent { get; set; }
        ICredentials Credentials { get; set; }

        [XmlRpcMethod("system.listMethods")]
        string[] SystemListMethods();

        [XmlRpcMethod("system.methodHelp")]
        string SystemMethodHelp(string MethodName);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; private set; }
    }

    [Serializable]
    public class XmlRpcStruct : Hashtable { }

    public static class XmlRpcProxyGen
    {
        const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";

        public static T Create<T>()
        {
            // The object returned implements only T, through a remoting transparent proxy.
            // XML-RPC.NET's generated proxy also derives from XmlRpcClientProtocol.
            return (T)new Proxy(typeof(T)).GetTransparentProxy();
        }

        class Proxy : RealProxy
        {
            // Url, UserAgent and Credentials, by property name.
            readonly Hashtable m_properties = new Hashtable();

            public Proxy(Type type) : base(type) { }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                try
                {
                    var method = (MethodInfo)call.MethodBase;
                    object ret = null;
                    if (method.IsSpecialName && method.Name.StartsWith("set_"))
                        m_properties[method.Name.Substring(4)] = call.Args[0];
                    else if (method.IsSpecialName)
                        ret = m_properties[method.Name.Substring(4)];
                    else
                        ret = ToType(Call(method.GetCustomAttribute<XmlRpcMethodAttribute>().Method, call.Args), method.ReturnType);
                    return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception ex)
                {
                    return new ReturnMessage(ex, call);
                }
            }

            object Call(string methodName, object[] args)
            {
                var body = new XElement("methodCall", new XElement("methodName", methodName),
                    new XElement("params", args.Select(a => new XElement("param", ToValue(a)))));
                var bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));

                var request = (HttpWebRequest)WebRequest.Create((string)m_properties["Url"]);
                request.Method = "POST";
                request.ContentType = "text/xml";
                request.UserAgent = (string)m_properties["UserAgent"];
                request.Credentials = (ICredentials)m_properties["Credentials"];
                request.ServicePoint.Expect100Continue = false;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
                XElement response;
                using (var webResponse = request.GetResponse())
                using (var stream = webResponse.GetResponseStream())
                {
                    response = XDocument.Load(stream).Root;
                }

                var fault = response.Element("fault");
                if (fault != null)
                {
                    var st = (IDictionary)FromValue(fault.Element("value"));
                    // A fault is thrown as a plain Exception whose message joins faultString and
                    // faultCode. XML-RPC.NET throws an XmlRpcFaultException instead, with
                    // FaultCode and FaultString as separate properties, so a caller that catches
                    // that type catches nothing here.
                    throw new Exception(string.Format("{0} (fault code {1})", st["faultString"], st["faultCode"]));
                }
                return FromValue(response.Element("params").Element("param").Element("value"));
            }
        }

        static object ToType(object value, Type type)
        {
            var items = value as object[];
            if (items == null || !type.IsArray)
                return value;
            var array = Array.CreateInstance(type.GetElementType(), items.Length);
            Array.Copy(items, array, items.Length);
            return array;
        }

        static XElement ToValue(object v)
        {
            XElement content;
            if (v == null)
                content = new XElement("nil");
            else if (v is int)
                content = new XElement("i4", v);
            else if (v is bool)
                content = new XElement("boolean", (bool)v ? 1 : 0);
            else if (v is double)
                content = new XElement("double", ((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (v is DateTime)
                content = new XElement("dateTime.iso8601", ((DateTime)v).ToString(DateFormat, CultureInfo.InvariantCulture));
            else if (v is byte[])
                content = new XElement("base64", Convert.ToBase64String((byte[])v));
            else if (v is IDictionary)
            {
                var st = (IDictionary)v;
                content = new XElement("struct", st.Keys.Cast<object>().Select(k =>
                    new XElement("member", new XElement("name", k), ToValue(st[k]))));
            }
            else if (v is IEnumerable && !(v is string))
                content = new XElement("array", new XElement("data", ((IEnumerable)v).Cast<object>().Select(ToValue)));
            else
                content = new XElement("string", v);
            return new XElement("value", content);
        }

        static object FromValue(XElement value)
        {
            var e = value.Elements().FirstOrDefault();
            if (e == null)
                return value.Value;
            switch (e.Name.LocalName)
            {
                case "i4":
                case "int":
                    return int.Parse(e.Value, CultureInfo.InvariantCulture);
                case "boolean":
                    return e.Value.Trim() == "1";
                case "double":
                    return double.Parse(e.Value, CultureInfo.InvariantCulture);
                case "dateTime.iso8601":
                    return DateTime.ParseExact(e.Value.Trim(), DateFormat, CultureInfo.InvariantCulture);
                case "base64":
                    return Convert.FromBase64String(e.Value);
                case "nil":
                    return null;
                case "struct":
                    var st = new XmlRpcStruct();
                    foreach (var member in e.Elements("member"))
                        st[member.Element("name").Value] = FromValue(member.Element("value"));
                    return st;
                case "array":
                    return e.Element("data").Elements("value").Select(FromValue).ToArray();
                default:
                    return e.Value;
            }
        }
    }
}
