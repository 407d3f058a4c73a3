/*
 * Declares a typed XML-RPC client for remote ticket methods, where each method is bound to the
 * remote name in its attribute. Same-named overloads send extra trailing arguments. IXmlRpcProxy
 * adds the endpoint URL and connection settings.
 */
using System;
using CookComputing.XmlRpc;

namespace CaoProv.Edgewall.Trac
{
    public interface ITrac:IXmlRpcProxy
    {
        [XmlRpcMethod("ticket.get")]
        Object[] TicketGet(Int32 id);

        /// <summary>
        /// The three ticket.create overloads differ only in trailing arguments; attrs carries
        /// further fields as a name-to-value struct.
        /// </summary>
        [XmlRpcMethod("ticket.create")]
        Int32 TicketCreate(string summary, string desc, XmlRpcStruct attrs);

        [XmlRpcMethod("ticket.create")]
        Int32 TicketCreate(string summary, string desc, XmlRpcStruct attrs, Boolean notify);
        
        [XmlRpcMethod("ticket.create")]
        Int32 TicketCreate(string summary, string desc, XmlRpcStruct attrs, Boolean notify, DateTime when);

        [XmlRpcMethod("ticket.update")]
        Object[] TicketUpdate(Int32 id, string comment, XmlRpcStruct attrs);

        [XmlRpcMethod("ticket.delete")]
        Int32 TicketDelete(Int32 id);

        [XmlRpcMethod("ticket.getActions")]
        Object[] TicketGetActions(Int32 id);

        /// <summary>
        /// Returned as a plain object rather than an array, so callers must cast the result
        /// themselves.
        /// </summary>
        [XmlRpcMethod("ticket.changeLog")]
        object TicketChangeLog(Int32 id);

        [XmlRpcMethod("ticket.update")]
        Object[] TicketUpdate(Int32 id, string comment, XmlRpcStruct attrs, bool notify);

        /// <summary>
        /// Adds an author and a timestamp to the notify overload.
        /// </summary>
        [XmlRpcMethod("ticket.update")]
        Object[] TicketUpdate(Int32 id, string comment, XmlRpcStruct attrs, bool notify, string author, DateTime when);

        [XmlRpcMethod("ticket.putAttachment")]
        String TicketPutAttachment(Int32 id, String fileName, string description, Byte[] data, Boolean replace);

    }
}
