// Stand-in for the ORiN2 SDK (ORiN2.ManagedCaoProvBase and friends), which no registry serves.
// The CAO engine is the host program that loads a provider; it is not rebuilt here. This file holds
// only the members that src/Trac/Provider.cs overrides or calls, and the few entry points through
// which a host drives a controller (Connect, Disconnect, Execute, AddFile, AddVariable, registration).
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ORiN2.ManagedCaoProvBase
{
    public abstract class CaoManagedProvBase
    {
        protected abstract void DisposeManagedObjects();
        protected abstract void DisposeUnmanagedObjects();
    }

    public abstract class CaoManagedProvMessageBase : CaoManagedProvBase
    {
        public abstract void Clear();
        public abstract string Description { get; }
        public abstract string Destination { get; }
        public abstract int Number { get; }
        public abstract void Reply(object vntData);
        public abstract string Source { get; }
        public abstract object Value { get; }
    }

    public abstract class CaoManagedProvCommandBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract int Attribute { get; }
        public abstract void Cancel();
        public abstract object Execute(int lOption);
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract object Parameters { get; set; }
        public abstract int State { get; }
        public abstract int Timeout { get; set; }
    }

    public abstract class CaoManagedProvVariableBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract int Microsecond { get; }
        public abstract object Value { get; set; }
    }

    public abstract class CaoManagedProvExtensionBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract int Attribute { get; }
        [Obsolete] public abstract object Execute(string bstrCommand, object vntParam);
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvFileBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract int Attribute { get; }
        public abstract void Copy(string bstrName, string bstrOption);
        public abstract object DateCreated { get; }
        public abstract object DateLastAccessed { get; }
        public abstract object DateLastModified { get; }
        public abstract void Delete(string bstrOption);
        [Obsolete] public abstract object Execute(string bstrCommand, object vntParam);
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Move(string bstrName, string bstrOption);
        public abstract string Path { get; }
        public abstract string Run(string bstrOption);
        public abstract int Size { get; }
        public abstract string Type { get; }
        public abstract object Value { get; set; }
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvTaskBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract int Attribute { get; }
        public abstract void Delete(string bstrOption);
        [Obsolete] public abstract object Execute(string bstrCommand, object vntParam);
        public abstract string FileName { get; }
        public abstract string Help { get; }
        public abstract object ID { get; set; }
        public abstract void Start(int lMode, string bstrOption);
        public abstract void Stop(int lMode, string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvRobotBase : CaoManagedProvBase
    {
        protected internal abstract void FinalInitialize(string bstrName, string bstrOption, CaoManagedProvBase parent);
        public abstract void Accelerate(int lAxis, float fAccel, float fDecel);
        public abstract int Attribute { get; }
        public abstract void Change(string bstrName);
        public abstract void Chuck(string bstrOption);
        public abstract void Drive(int lNo, float fMov, string bstrOpt);
        [Obsolete] public abstract object Execute(string bstrCommand, object vntParam);
        public abstract void GoHome();
        public abstract void Halt(string bstrOption);
        public abstract string Help { get; }
        public abstract void Hold(string bstrOption);
        public abstract object ID { get; set; }
        public abstract void Move(int lComp, object vntPose, string bstrOpt);
        public abstract void Rotate(object vntRotSuf, float fDeg, object vntPivot, string bstrOpt);
        public abstract void Speed(int lAxis, float fSpeed);
        public abstract void Unchuck(string bstrOption);
        public abstract void Unhold(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }

    public abstract class CaoManagedProvControllerBase : CaoManagedProvBase
    {
        // Entry points, called as the CAO engine calls them.
        public void Connect(string bstrName, string bstrOption) { FinalConnect(bstrName, bstrOption); }
        public void Disconnect() { FinalDisconnect(); }
        public object Execute(string bstrCommand, object vntParam) { return FinalExecute(bstrCommand, vntParam); }

        public CaoManagedProvFileBase AddFile(string bstrName, string bstrOption)
        {
            var file = CreateFile(bstrName, bstrOption);
            file.FinalInitialize(bstrName, bstrOption, this);
            return file;
        }

        public CaoManagedProvVariableBase AddVariable(string bstrName, string bstrOption)
        {
            var variable = CreateVariable(bstrName, bstrOption);
            variable.FinalInitialize(bstrName, bstrOption, this);
            return variable;
        }

        // Registration of the provider as a COM local server, under HKEY_CLASSES_ROOT.
        protected static void RegasmRegisterLocalServer(Type type, string progId, string description)
        {
            var clsid = type.GUID.ToString("B");
            using (var key = Registry.ClassesRoot.CreateSubKey(progId))
            {
                key.SetValue("", description);
                key.CreateSubKey("CLSID").SetValue("", clsid);
            }
            using (var key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid))
            {
                key.SetValue("", description);
                key.CreateSubKey("ProgID").SetValue("", progId);
                key.CreateSubKey("LocalServer32").SetValue("", type.Assembly.Location);
            }
        }

        protected static void RegasmUnregisterLocalServer(Type type)
        {
            var clsidKey = @"CLSID\" + type.GUID.ToString("B");
            using (var key = Registry.ClassesRoot.OpenSubKey(clsidKey + @"\ProgID"))
            {
                if (key != null)
                {
                    Registry.ClassesRoot.DeleteSubKeyTree((string)key.GetValue(""), false);
                }
            }
            Registry.ClassesRoot.DeleteSubKeyTree(clsidKey, false);
        }

        protected abstract void FinalConnect(string bstrName, string bstrOption);
        protected abstract void FinalDisconnect();
        protected abstract object FinalExecute(string command, object data);
        public abstract int Attribute { get; }
        public abstract string Help { get; }
        public abstract object get_CommandNames(string bstrOption);
        public abstract object get_ExtensionNames(string bstrOption);
        public abstract object get_FileNames(string bstrOption);
        public abstract object get_RobotNames(string bstrOption);
        public abstract object get_TaskNames(string bstrOption);
        public abstract object get_VariableNames(string bstrOption);
        protected abstract CaoManagedProvCommandBase CreateCommand(string name, string option);
        protected abstract CaoManagedProvExtensionBase CreateExtension(string name, string option);
        protected abstract CaoManagedProvFileBase CreateFile(string name, string option);
        protected abstract CaoManagedProvRobotBase CreateRobot(string name, string option);
        protected abstract CaoManagedProvTaskBase CreateTask(string name, string option);
        protected abstract CaoManagedProvVariableBase CreateVariable(string name, string option);
    }
}

namespace ORiN2.CAO.Provider.Utility
{
    // Reads option strings: comma-separated Key=Value pairs, keys matched without regard to case.
    public class OptionStringParser
    {
        readonly Dictionary<string, string> m_options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionStringParser(string option)
        {
            foreach (var pair in (option ?? "").Split(','))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                var key = kv[0].Trim();
                if (key.Length > 0)
                {
                    m_options[key] = kv.Length == 2 ? kv[1].Trim() : "";
                }
            }
        }

        public bool ContainsKey(string key) { return m_options.ContainsKey(key); }

        public string GetOption(string key)
        {
            string value;
            return m_options.TryGetValue(key, out value) ? value : null;
        }

        public string this[string key] { get { return GetOption(key); } }
    }
}

namespace CAOPROVLib
{
    // The controller's COM event interface; nothing raises events here.
    public interface _ICaoProvControllerEvents { }
}

// Namespaces that Provider.cs imports but uses nothing from: a placeholder each, so that the imports resolve.
namespace ORiN2.Enum { internal class Placeholder { } }
namespace ORiN2.EUM1512 { internal class Placeholder { } }
namespace ORiN2.ManagedCAOServerBase { internal class Placeholder { } }
