using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Configuration.Install;
using System.Collections.Generic;
using System.Linq;
using Commons;
using CookComputing.XmlRpc;
using ORiN2.CAO.Provider.Utility;
using ORiN2.Enum;
using ORiN2.EUM1512;
using ORiN2.ManagedCAOServerBase;
using ORiN2.ManagedCaoProvBase;

namespace CaoProv.Edgewall.Trac
{
    ///
    /// Managed CaoProvMessage class
    ///
    [Serializable]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("93bcba45-838d-4e7f-be66-cb4384a51ea0")]
    public class CaoManagedProvMessage : CaoManagedProvMessageBase
    {
        ///
        /// Managed CaoProvMessage Constructor
        ///
        public CaoManagedProvMessage() : base() { }

        // override CaoManagedProvMessageBase method

        ///
        /// Inherited from CaoManagedProvMessageBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeManagedObjects() { }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeUnmanagedObjects() { }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This method clears the contents of the buffer.
        ///
        public override void Clear() { }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This property returns a character string that describes the Message instance.
        ///
        public override string Description
        {
            get { return ""; }
        }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This property returns a character string that contains the destination of the Message instance.
        ///
        public override string Destination
        {
            get { return ""; }
        }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This property returns a numeric value that specifies the Message instance.
        ///
        public override int Number
        {
            get { return 0; }
        }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This method writes back response to the client when the received message is sent.
        ///
        public override void Reply(object vntData)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This property returns a character string that contains the source of the Message instance.
        ///
        public override string Source
        {
            get { return ""; }
        }

        ///
        /// Inherited from CaoManagedProvMessageBase class: This property returns or sets a variant that contains data in the Message instance.
        ///
        public override object Value
        {
            get { return ""; }
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvCommand : CaoManagedProvCommandBase
    {
        ///
        /// Inherited from CaoManagedProvCommandBase class: This method is the second constructor called when a CaoManagedProvCommand instance is created.
        ///
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent) { }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeManagedObjects() { }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeUnmanagedObjects() { }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property can be used to reference attributes of a command object.
        ///
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This method cancels execution of a command.
        ///
        public override void Cancel()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This method executes a command.
        ///
        public override object Execute(int lOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property returns the contents of the Help file corresponding to a command.
        ///
        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property returns the unique value corresponding to a command or a CAO-objects to which a command belongs.
        ///
        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property is used to specify command execution parameters.
        ///
        public override object Parameters
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property returns the execution state of a command.
        ///
        public override int State
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvCommandBase class: This property sets the time-out time for command execution.
        ///
        public override int Timeout
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
            set { throw new NotImplementedException("The method or operation is not implemented."); }
        }
    }

    /// <summary>
    /// Static gateway to the ticket server over XML-RPC. Every call builds its own proxy from the
    /// shared Setting, so a change to Setting takes effect on the next call and holds for the whole
    /// process.
    /// </summary>
    public static class TracAccess
    {
        public class _Setting
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string Url { get; set; }
        }
        /// <summary>
        /// Shared by every caller in the process. The last CaoManagedProvFile to initialize decides
        /// the URL and credentials that all later calls use.
        /// </summary>
        public static _Setting Setting { get; set; }
        
        static TracAccess()
        {
            Setting = new _Setting();
        }

        /// <summary>
        /// Reads Setting each time it is called, so the proxy always carries the current URL and
        /// credentials. A null user name or password is passed on to NetworkCredential as it is.
        /// </summary>
        static ITrac CreateProxy()
        {
            var proxy = XmlRpcProxyGen.Create<ITrac>();
            proxy.Url = Setting.Url;
            proxy.UserAgent = "CaoProv.Edgewall.Trac";
            proxy.Credentials = new System.Net.NetworkCredential(Setting.UserName, Setting.Password);
            return proxy;
        }

        /// <summary>
        /// Copies the server's method name array into a List so callers can change it freely.
        /// </summary>
        public static List<string> ListMethods()
        {
            var proxy = CreateProxy();
            var ary = proxy.SystemListMethods();
            var list = ary.ToList();
            return list;
        }

        public static string MethodHelp(string name)
        {
            var proxy = CreateProxy();
            var help = proxy.SystemMethodHelp(name);
            return help;
        }

        /// <summary>
        /// Each entry must be an object[] with at least three elements. Otherwise the cast or the
        /// index throws before the array is returned.
        /// </summary>
        public static object[] TicketGetActions(int id)
        {
            var proxy = CreateProxy();
            var ary = proxy.TicketGetActions(id);
            foreach (object[] x in ary)
            {
                Console.WriteLine("{0}:{1}:{2}", x[0], x[1], x[2]);
            }
            return ary;
        }

        public static Ticket TicketGet(int id)
        {
            var proxy = CreateProxy();
            var ary = proxy.TicketGet(id);
            // The server's reply array is turned into a Ticket by FromArray. Its first element
            // must be the integer ticket ID.
            var ti = new Ticket(ary);
            return ti;
        }
        
        public static int TicketCreate(Ticket ti)
        {
            var proxy = CreateProxy();
            // Attributes is a fresh copy, so the server call cannot change the ticket's own
            // entries.
            var id = proxy.TicketCreate(ti.Summary, ti.Description, ti.Attributes);
            return id;
        }

        public static int TicketCreate(Ticket ti, bool notify)
        {
            var proxy = CreateProxy();
            var id = proxy.TicketCreate(ti.Summary, ti.Description, ti.Attributes, notify);
            return id;
        }

        public static int TicketCreate(Ticket ti, bool notify, DateTime when)
        {
            var proxy = CreateProxy();
            var id = proxy.TicketCreate(ti.Summary, ti.Description, ti.Attributes, notify, when);
            return id;
        }

        public static Ticket TicketUpdate(Ticket ti)
        {
            var proxy = CreateProxy();
            // Sends the ticket as it stands. No "action" entry is added here, so the server sees
            // only what the ticket already holds.
            var ary = proxy.TicketUpdate(ti.ID, ti.Comment, ti.Attributes);
            var ret = new Ticket(ary);
            return ret;
        }

        public static Ticket TicketUpdate(Ticket ti, string act)
        {
            var proxy = CreateProxy();
            // Attributes returns a new XmlRpcStruct, so adding "action" here leaves ti unchanged.
            // XmlRpcStruct.Add rejects a key that is already present, so ti must not already
            // contain "action".
            var attr = ti.Attributes;
            attr.Add("action", act);
            var ary = proxy.TicketUpdate(ti.ID, ti.Comment, attr);
            var ret = new Ticket(ary);
            return ret;
        }

        public static Ticket TicketUpdate(Ticket ti, bool notify)
        {
            var proxy = CreateProxy();
            // Builds a new struct in which "action" and "_ts" come first. The filter below then
            // skips those keys, so the ticket's own "action" value never replaces "leave".
            var attr = new XmlRpcStruct();
            attr.Add("action", "leave");
            // "_ts" is copied only when the ticket has one. A ticket built with new Ticket() has
            // none, so none is sent.
            if (ti.Attributes.ContainsKey("_ts"))
            {
                attr.Add("_ts", ti.Attributes["_ts"]);
            }
            // Adds every remaining ticket entry once. For example {summary, action=resolve, _ts}
            // gives {action=leave, _ts, summary}.
            ti.Where(x => !attr.ContainsKey(x.Key)).ToList().ForEach(x => attr.Add(x.Key, x.Value));
            // The server's reply replaces the caller's view. The returned Ticket is rebuilt from
            // that reply, not from ti.
            var ary = proxy.TicketUpdate(ti.ID, ti.Comment, attr, notify);
            var ret = new Ticket(ary);
            return ret;
        }

        public static Ticket TicketUpdate(Ticket ti, bool notify, DateTime when)
        {
            var proxy = CreateProxy();
            // Passes an empty author string together with the explicit notify flag and timestamp.
            var ary = proxy.TicketUpdate(ti.ID, ti.Comment, ti.Attributes, notify, "", when);
            var ret = new Ticket(ary);
            return ret;
        }

        public static int TicketDelete(int id)
        {
            var proxy = CreateProxy();
            var ret = proxy.TicketDelete(id);
            return ret;
        }

        public static object TicketChangeLog(int id)
        {
            var proxy = CreateProxy();
            var ret = proxy.TicketChangeLog(id);
            return ret;
        }

        /// <summary>
        /// The name is spelled as it is and forwards to TicketPutAttachment. The return value is
        /// whatever string the server sends back.
        /// </summary>
        public static string TicketPutAttachement(int id, string fileName, string description, Byte[] data, bool replace)
        {
            var proxy = CreateProxy();
            var ret = proxy.TicketPutAttachment(id, fileName, description, data, replace);
            return ret;
        }
    }

    /// サーバに登録すべきチケットを表すクラス
    /// 「comment」「description」「summary」キーは文字列
    /// チケットの詳細は、http://www.edgewall.org/trac/wiki/TracTickets/WebUI#CreatingaNewTicketアトリビュート
    public class Ticket : IDictionary<string, object>
    {
        /// <summary>
        /// Not stored in the dictionary. It is set from element 0 by FromArray, or by the caller
        /// after CREATE.
        /// </summary>
        public int ID { get; set; }
        /// <summary>
        /// Overwrites an existing key instead of throwing. This lets repeated server structs or
        /// repeated SETs replace earlier values.
        /// </summary>
        public void AddParam(string key, object value)
        {
            if (this.m_params.ContainsKey(key))
                this.m_params.Remove(key);
            m_params.Add(key, value);
        }
        
        Dictionary<string, object> m_params = new Dictionary<string, object>();

        public Ticket()
        {
        }
        public Ticket(object[] ary)
        {
            FromArray(ary);
        }

        /// <summary>
        /// Element 0 must be a boxed int, or the cast throws. Every other element that is an
        /// XmlRpcStruct is merged in, and non-struct elements are ignored. When the same key
        /// appears in several structs, the last one wins. The method returns this, so it can be
        /// chained.
        /// </summary>
        public Ticket FromArray(object[] ary)
        {
            var self = this;
            self.ID = (int)ary[0];
            // Element 0 is visited again here, but it is not an XmlRpcStruct, so it adds nothing.
            foreach (var x in ary)
            {
                var st = x as XmlRpcStruct;
                if (st != null)
                {
                    foreach (string k in st.Keys)
                    {
                        var v = st[k];
                        AddParam(k, v);
                    }
                }
            }
            return self;
        }

        /// <summary>
        /// Each read builds a new snapshot. Changing the returned struct never changes the ticket,
        /// and two reads never share an instance.
        /// </summary>
        public XmlRpcStruct Attributes
        {
            get
            {
                var st = new XmlRpcStruct();
                this.m_params.ToList().ForEach(x => st.Add(x.Key, x.Value));
                return st;
            }
        }
        /// <summary>
        /// Returns null when the key is missing. It also returns null when ToString on the stored
        /// value throws. Setting this property stores the string under "comment" and replaces any
        /// earlier value.
        /// </summary>
        public string Comment { get { return Utility.SafeToString(ContainsKey("comment") ? this["comment"] : null, null); } set { this["comment"] = value; } }
        /// <summary>
        /// Read-only here. To set it, store a value under "summary" through the indexer or Add.
        /// </summary>
        public string Summary { get { return Utility.SafeToString(ContainsKey("summary") ? this["summary"] : null, null); } }
        public string Description { get { return Utility.SafeToString(ContainsKey("description") ? this["description"] : null, null); } }

        #region iDictionary
        /// <summary>
        /// Unlike Dictionary.Add, a duplicate key replaces the old value instead of throwing.
        /// </summary>
        public void Add(string key, object value)
        {
            if (this.m_params.ContainsKey(key))
                this.m_params.Remove(key);
            m_params.Add(key, value);
        }

        public bool ContainsKey(string key)
        {
            return m_params.ContainsKey(key);
        }

        public ICollection<string> Keys
        {
            get { return m_params.Keys; }
        }

        public bool Remove(string key)
        {
            return m_params.Remove(key);
        }

        public bool TryGetValue(string key, out object value)
        {
            return m_params.TryGetValue(key, out value);
        }

        public ICollection<object> Values
        {
            get { return m_params.Values; }
        }

        public object this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for a missing key. ExecGet passes this on for
                // unknown names.
                return m_params[key];
            }
            set
            {
                // The setter adds or replaces, so it never throws on a duplicate key.
                m_params[key] = value;
            }
        }
        #endregion

        #region ICollection<KeyValuePair<string,object>> Members

        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            m_params.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            return m_params.Contains(item);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new NotImplementedException();
        }

        public int Count
        {
            get { return m_params.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes by key alone. The value in item is not compared.
        /// </summary>
        public bool Remove(KeyValuePair<string, object> item)
        {
            return m_params.Remove(item.Key);
        }

        #endregion

        #region IEnumerable<KeyValuePair<string,object>> Members

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return m_params.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_params.GetEnumerator();
        }

        #endregion
    }

    ///
    /// Provider installer
    ///
    [RunInstaller(true)]
    public class ProviderInstaller : Installer
    {
        ///
        /// Overriding Commit
        ///
        public override void Commit(IDictionary stateSaver)
        {
            //Register the provider
            CaoManagedProvController.RegisterFunction(typeof(CaoManagedProvController));
        }

        ///
        /// Overriding Rollback
        ///
        public override void Rollback(IDictionary savedState)
        {
            //Unregister the provider
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }

        ///
        /// Overriding Uninstall
        ///
        public override void Uninstall(IDictionary savedState)
        {
            //Unregister the provider
            CaoManagedProvController.UnregisterFunction(typeof(CaoManagedProvController));
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvVariable : CaoManagedProvVariableBase
    {
        #region Variables
        ///
        /// Field data
        ///
        private object _field = null;
        #endregion 

        ///
        /// Inherited from CaoManagedProvVariableBase class: This method is the 2nd constructor called when CaoManagedProvVaribale instance is created.
        ///
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent) { }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeManagedObjects() { }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeUnmanagedObjects() { }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This property returns variable attribute information.
        ///
        public override int Attribute
        {
            get
            {
                return 0;
            }
        }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This property returns the contents of the Help file corresponding to a file.
        ///
        public override string Help
        {
            get { return ""; }
        }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This property returns execution time in microseconds.
        ///
        public override int Microsecond
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvVariableBase class: This property returns the variable value.
        ///
        public override object Value
        {
            get
            {
                return _field;
            }
            set
            {
                _field = value;
            }
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvExtension : CaoManagedProvExtensionBase
    {
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        [Obsolete("Do not issue a warning")]
        public override object Execute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvFile : CaoManagedProvFileBase
    {
        /// <summary>
        /// Holds the ticket that GET, SET, UPDATE, ATTACH and CREATE act on. It is filled only by
        /// FinalInitialize and replaced after UPDATE.
        /// </summary>
        Ticket m_ticket;

        ///
        /// Inherited from CaoManagedProvFileBase class: This method is the 2nd constructor called when a CaoManagedProvFile instance is created.
        ///
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            // Only a CaoManagedProvController parent provides the URL and credentials. With any
            // other parent the method returns without setting up a ticket.
            ParentController = parent as CaoManagedProvController;
            if (ParentController == null)
                return;

            // Setting must be filled before TicketGet below, because CreateProxy reads it when the
            // proxy is built.
            TracAccess.Setting.Url = ParentController.Url;
            TracAccess.Setting.UserName = ParentController.UserName;
            TracAccess.Setting.Password = ParentController.Password;

            var optionParser = new OptionStringParser(bstrOption);
            if (optionParser.ContainsKey("ID"))
            {
                // An ID option that does not parse as an int becomes 0, and ticket 0 is then
                // requested from the server.
                var id = Utility.SafeConvertStringToInt(optionParser.GetOption("ID"), 0);
                m_ticket = TracAccess.TicketGet(id);
            }
            else
            {
                // Without an ID option the file starts as an empty local ticket with ID 0. Use SET
                // to fill it, then CREATE to send it.
                m_ticket = new Ticket();
            }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeManagedObjects()
        {
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeUnmanagedObjects()
        {
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the type of file (such as a directory or a file) by its attribute.
        ///
        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method copies a file.
        ///
        public override void Copy(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property specifies the date and time when a file was created.
        ///
        public override object DateCreated
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property specifies the date and time when a file was opened either to read or write.
        ///
        public override object DateLastAccessed
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property specifies the date and time when a file was written.
        ///
        public override object DateLastModified
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method deletes a file.
        ///
        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method executes a function or command supported by a CaoManagedProvFile instance.
        ///
        [Obsolete("Do not issue a warning")]
        public override object Execute(string bstrCommand, object vntParam)
        {
            // Command names are case-insensitive. A null bstrCommand throws NullReferenceException
            // before any command runs.
            switch (bstrCommand.ToUpper())
            {
                case "GET":
                    // vntParam is turned into a string key. An unknown key throws
                    // KeyNotFoundException, and a null key throws ArgumentNullException from the
                    // dictionary.
                    return ExecGet(Utility.SafeToString(vntParam));
                case "SET":
                    {
                        var arg = Utility.SafeToString(vntParam, "");
                        // Splits only at the first '='. For example "summary=a=b" sets "summary"
                        // to "a=b". The value is always stored as a string.
                        var ary = arg.Split(new char[] { '=' }, 2);
                        // Input without '=' leaves the switch through break and reaches the
                        // ArgumentException after it.
                        if (ary.Length == 2)
                        {
                            ExecSet(ary[0], ary[1]);
                            return null;
                        }
                    }
                    break;
                case "NOTIFY":
                    {
                        // A non-bool parameter is ignored and the earlier flag stays. The flag
                        // starts as true.
                        if (vntParam is bool)
                        {
                            m_notify = (bool)vntParam;
                        }
                        return null;
                    }
                case "UPDATE":
                    {
                        // Only a string parameter replaces the comment. Any other value sends the
                        // comment that is already held.
                        if(vntParam is string)
                            m_ticket.Comment = vntParam as string;
                        // The local ticket is replaced with the server's reply, so later GETs see
                        // the server's values.
                        m_ticket = TracAccess.TicketUpdate(m_ticket, m_notify);
                        return null;
                    }
                case "ATTACH":
                    {
                        // Expects an object[] of { fileName, description or null, byte[] data,
                        // optional bool replace }. Anything that is not an object[] ends in
                        // ArgumentException.
                        if (!(vntParam is object[]))
                        {
                            break;
                        }
                        var ary = (object[])vntParam;
                        // At least three elements are needed. Shorter arrays leave through break
                        // and throw ArgumentException.
                        if(ary.Length <= 2)
                        {
                            break;
                        }

                        string fileName;
                        string description = null;
                        Byte[] data;
                        bool replace = false;

                        if (ary[0] is string)
                        {
                            fileName = (string)ary[0];
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                        // A null description is allowed and sent as null. A non-string one throws.
                        if (ary[1] != null)
                        {
                            if (ary[1] is string)
                            {
                                description = (string)ary[1];
                            }
                            else
                            {
                                throw new ArgumentException();
                            }
                        }
                        if (ary[2] is Byte[])
                        {
                            data = (Byte[])ary[2];
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                        // Without a fourth element, replace stays false.
                        if (ary.Length > 3)
                        {
                            if (ary[3] is bool)
                            {
                                replace = (bool)ary[3];
                            }
                            else
                            {
                                throw new ArgumentException();
                            }
                        }
                        // Uses the current ticket ID. After CREATE this is the ID the server
                        // assigned.
                        TracAccess.TicketPutAttachement(m_ticket.ID, fileName, description, data, replace);
                        return null;
                    }
                case "CREATE":
                    {
                        // The ticket's ID is then set from the server, so ID, ATTACH and UPDATE
                        // refer to the new ticket.
                        var id = TracAccess.TicketCreate(m_ticket, m_notify);
                        m_ticket.ID = id;
                        return null;
                    }
                default:
                    throw new ArgumentException();
            }
            // Reached only when SET has no '=' or ATTACH has the wrong container. Those cases end
            // with break instead of return.
            throw new ArgumentException();
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the contents of the Help file corresponding to a file.
        ///
        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the unique value corresponding to a CAO-objects to which a file belongs.
        ///
        public override object ID
        {
            get
            {
                return m_ticket.ID;
            }
            set
            {
                // A value that is not a boxed int is ignored without an error.
                if (value is int)
                    m_ticket.ID = (int)value;
            }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method renames a file.
        ///
        public override void Move(string bstrName, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the path of a file.
        ///
        public override string Path
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method executes a file.
        ///
        public override string Run(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the size of a file.
        ///
        public override int Size
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns the type of a file.
        ///
        public override string Type
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This property returns a file content.
        ///
        public override object Value
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
            set { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method returns child data file names.
        ///
        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method returns variable names.
        ///
        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method returns the file name specified in the option and the relevant object described in the CaoManagedProvFile instance.
        ///
        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        ///
        /// Inherited from CaoManagedProvFileBase class: This method returns the variable name specified in the option and the relevant object described in the CaoManagedProvFile instance.
        ///
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }

        CaoManagedProvController ParentController { get; set; }
        /// <summary>
        /// true by default, so CREATE and UPDATE send notify=true until NOTIFY changes it.
        /// </summary>
        bool m_notify = true;

        object ExecGet(string name)
        {
            return m_ticket[name];
        }
        void ExecSet(string name, object value)
        {
            m_ticket[name] = value;
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvTask : CaoManagedProvTaskBase
    {
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Delete(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        [Obsolete("Do not issue a warning")]
        public override object Execute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string FileName
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override void Start(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Stop(int lMode, string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
    }

    [Serializable]
    [ComVisible(false)]
    public class CaoManagedProvRobot : CaoManagedProvRobotBase
    {
        protected override void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override void DisposeManagedObjects()
        {
        }

        protected override void DisposeUnmanagedObjects()
        {
        }

        public override void Accelerate(int lAxis, float fAccel, float fDecel)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override int Attribute
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Change(string bstrName)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Chuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Drive(int lNo, float fMov, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        [Obsolete("Do not issue a warning")]
        public override object Execute(string bstrCommand, object vntParam)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void GoHome()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Halt(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override string Help
        {
            get { throw new NotImplementedException("The method or operation is not implemented."); }
        }

        public override void Hold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object ID
        {
            get
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
            set
            {
                throw new NotImplementedException("The method or operation is not implemented.");
            }
        }

        public override void Move(int lComp, object vntPose, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Speed(int lAxis, float fSpeed)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unchuck(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override void Unhold(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
    }

    ///
    /// Managed CaoProvController class
    ///
    [Serializable]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("c8380b4b-19db-4c2b-8846-2527ffe8602b")]
    [ComSourceInterfaces(typeof(CAOPROVLib._ICaoProvControllerEvents))]
    [ProgId("CaoProv.Edgewall.Trac")]
    public class CaoManagedProvController : CaoManagedProvControllerBase
    {
        ///
        /// Implementation of CaoManagedProvControllerBase
        /// Use RegistrationServices to register this CaoProv as Local Server
        ///
        [ComRegisterFunction]
        internal static void RegisterFunction(Type type)
        {
            // Called by regasm through ComRegisterFunction, and also by ProviderInstaller.Commit.
            // The ProgId string has to match the ProgId attribute on this class.
            RegasmRegisterLocalServer(type, "CaoProv.Edgewall.Trac", "Edgewall Trac CAO Provider");
        }

        ///
        /// Implementation of CaoManagedProvControllerBase
        /// Use RegistrationServices to unregister this CaoProv as Local Server
        ///
        [ComUnregisterFunction]
        internal static void UnregisterFunction(Type type)
        {
            RegasmUnregisterLocalServer(type);
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method is an actual method that is performed when a connect function is called.
        ///
        protected override void FinalConnect(string bstrName, string bstrOption)
        {
            // The URL option is required. USERID and PASSWORD are used only when both are present.
            var optionParser = new OptionStringParser(bstrOption);
            if (optionParser.ContainsKey("URL"))
            {
                Url = optionParser.GetOption("URL");
            }
            else
            {
                throw new System.ArgumentException();
            }

            // If only one of USERID or PASSWORD is given, both are ignored and the earlier
            // credentials stay. On a first connect those are null.
            if (optionParser.ContainsKey("USERID") && optionParser.ContainsKey("PASSWORD"))
            {
                UserName = optionParser["USERID"];
                Password = optionParser["PASSWORD"];
            }

        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method is an actual method that is performed when a disconnect function is called.
        ///
        protected override void FinalDisconnect()
        {
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeManagedObjects()
        {
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method is called when a instance is disposed.
        ///
        protected override void DisposeUnmanagedObjects()
        {
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This property returns CAO Provider attributes.
        ///
        public override int Attribute
        {
            get { return 0; }
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This function is the actual execution method that is performed when an execute function is called.
        ///
        protected override object FinalExecute(string command, object data)
        {
            // Command names are case-insensitive. Only SETUSERNAME and SETPASSWORD are handled.
            switch (command.ToUpper())
            {
                case "SETUSERNAME":
                    // A null value is rejected. Any other value is stored through its ToString.
                    if(data == null)
                    {
                        throw new System.ArgumentException();
                    }
                    this.UserName = data.ToString();
                    return null;
                case "SETPASSWORD":
                    if(data == null)
                    {
                        throw new System.ArgumentException();
                    }
                    this.Password = data.ToString();
                    return null;
            }
            // Unknown commands throw ArgumentException.
            throw new System.ArgumentException();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This property returns the contents of the Help file corresponding to a CAO-objects.
        ///
        public override string Help
        {
            get { return ""; }
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a command name list.
        ///
        public override object get_CommandNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a extension name list.
        /// This interface is provided for future extensibility and is currently not used.
        ///
        public override object get_ExtensionNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a file name list.
        ///
        public override object get_FileNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a robot name list.
        ///
        public override object get_RobotNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a task name list.
        ///
        public override object get_TaskNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns an SafeArray containing a variable name list.
        ///
        public override object get_VariableNames(string bstrOption)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the command name specified in the option as well as the controller instance of CaoManagedProvController.
        ///
        protected override CaoManagedProvCommandBase CreateCommand(string name, string option)
        {
            return new CaoManagedProvCommand();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the extension name specified in the option as well as the controller instance of CaoManagedProvController.
        /// This interface is provided for future extensibility and is currently not used.
        ///
        protected override CaoManagedProvExtensionBase CreateExtension(string name, string option)
        {
            return new CaoManagedProvExtension();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the file name specified in the option as well as the controller instance of CaoManagedProvController.
        ///
        protected override CaoManagedProvFileBase CreateFile(string name, string option)
        {
            return new CaoManagedProvFile();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the robot name specified in the option as well as the controller instance of CaoManagedProvController.
        ///
        protected override CaoManagedProvRobotBase CreateRobot(string name, string option)
        {
            return new CaoManagedProvRobot();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the task name specified in the option as well as the controller instance of CaoManagedProvController.
        ///
        protected override CaoManagedProvTaskBase CreateTask(string name, string option)
        {
            return new CaoManagedProvTask();
        }

        ///
        /// Inherited from CaoManagedProvControllerBase class: This method returns the variable name specified in the option as well as the controller instance of CaoManagedProvController.
        ///
        protected override CaoManagedProvVariableBase CreateVariable(string name, string option)
        {
            return new CaoManagedProvVariable();
        }
        /// <summary>
        /// Set only by FinalConnect and FinalExecute. CaoManagedProvFile copies these into
        /// TracAccess.Setting when it initializes.
        /// </summary>
        internal string Url { get; private set; }
        internal string UserName { get; private set; }
        internal string Password { get; private set; }
    }
}
