// Stands in for Alsaren.IUS.Common.Args (not served by any registry): the event arguments of a collection change.
using System;
using System.Collections.Generic;

namespace Alsaren.IUS.Common.Args
{
    /// <summary>The items that left a collection and those that came into it.</summary>
    public class CollectionChangedArgs<T> : EventArgs
    {
        public IList<T> RemovedItems { get; }

        public IList<T> AddedItems { get; }

        public CollectionChangedArgs(IList<T> removedItems, IList<T> addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
    }
}
