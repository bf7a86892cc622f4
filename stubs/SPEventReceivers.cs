// Stand-in for SharePoint (Microsoft.SharePoint.dll): list event receivers, called after an item is added.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType { ItemAdding = 1, ItemAdded = 10001 }
    public enum SPEventHostType { Site, Web, List }
    public enum SPEventReceiverSynchronization { Default, Synchronous, Asynchronous }

    public class SPEventReceiverDefinition
    {
        private readonly SPEventReceiverDefinitionCollection owner;
        internal SPEventReceiverDefinition(SPEventReceiverDefinitionCollection owner) { this.owner = owner; }

        public string Assembly { get; set; }
        public string Class { get; set; }
        public int SequenceNumber { get; set; }
        public SPEventReceiverType Type { get; set; }
        public Guid HostId { get; set; }
        public SPEventHostType HostType { get; set; }
        public SPEventReceiverSynchronization Synchronization { get; set; }

        /// <summary>Registers the definition with its list.</summary>
        public void Update() { owner.Register(this); }
    }

    public class SPEventReceiverDefinitionCollection : IEnumerable
    {
        private readonly List<SPEventReceiverDefinition> definitions = new List<SPEventReceiverDefinition>();

        public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition(this); }

        internal void Register(SPEventReceiverDefinition definition)
        {
            if (!definitions.Contains(definition)) definitions.Add(definition);
        }

        /// <summary>Loads each ItemAdded receiver by assembly full name and class and calls it. As with
        /// SharePoint's asynchronous receivers, a receiver's failure is logged and does not reach the caller.</summary>
        internal void ItemAdded(SPListItem item)
        {
            // Receivers run on the caller's thread inside SPListItem.Update, in SequenceNumber
            // order, whatever Synchronization, HostId and HostType say; SharePoint runs
            // asynchronous ItemAdded receivers on another thread after Update returns.
            foreach (SPEventReceiverDefinition definition in definitions.Where(d => d.Type == SPEventReceiverType.ItemAdded).OrderBy(d => d.SequenceNumber).ToList())
            {
                try
                {
                    Type type = System.Reflection.Assembly.Load(definition.Assembly).GetType(definition.Class, true);
                    SPItemEventReceiver receiver = (SPItemEventReceiver)Activator.CreateInstance(type);
                    receiver.ItemAdded(new SPItemEventProperties(item));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Event receiver " + definition.Class + " failed: " + ex);
                }
            }
        }

        public IEnumerator GetEnumerator() { return definitions.GetEnumerator(); }
    }

    public class SPItemEventProperties
    {
        internal SPItemEventProperties(SPListItem item) { ListItem = item; }

        public SPListItem ListItem { get; private set; }
        public SPList List { get { return ListItem.ParentList; } }
        public SPWeb Web { get { return ListItem.ParentList.ParentWeb; } }
    }

    public class SPItemEventReceiver
    {
        public virtual void ItemAdded(SPItemEventProperties properties) { }
    }
}
