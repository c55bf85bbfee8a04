/*
 * Keeps an ordered list of model elements that can be found by their Code string, by position, or
 * by an element whose Code is matched, with typed subclasses for tables and cubes. Lookups,
 * Contains and Remove all resolve through IndexOf, and the base indexer returns null on a miss
 * rather than throwing. Add and Insert admit an item only when its runtime type name equals the
 * name AllowedMemberType picks for the concrete subclass. AddAll and InsertAll instead require a
 * source collection of the same class. Type mismatches log a debug error and leave the list
 * unchanged.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using Com.Sas.Ses.OfficeIntegration.View;
using Com.Sas.Ses.OfficeIntegration.Model;
using Com.Sas.Ses.OfficeIntegration.Server.ODCS;
using Excel = Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Runtime.InteropServices.Expando;
using System.Linq;


namespace PririTor
{
   /// <summary>
   /// Walks an IList by position, reading Count and items from the live list on every step, so
   /// items added during enumeration are visited too.
   /// </summary>
   internal class FMEnumerator:IEnumerator 
	{
	    private IList _objects;
        private int _index = -1;

        public FMEnumerator(IList objects) 
        {
            _objects = objects;
        }
        object IEnumerator.Current
        {
            get
            {
                return _objects[_index];
            }
        }
        bool IEnumerator.MoveNext()
        {
            _index++;
            if (_index < _objects.Count)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        void IEnumerator.Reset()
        {
            _index = -1;
        }
    }  
    

    public class FMCollections:CollectionBase 
    {
       
     

       /// <summary>
       /// Hides CollectionBase.GetEnumerator, so foreach over an FMCollections, including the loops
       /// in IndexOf and ToString, goes through FMEnumerator over this collection's IList view.
       /// </summary>
       new public virtual IEnumerator GetEnumerator() 
        {
            return new FMEnumerator(this);
        }

        /// <summary>
        /// Finds the FMCollectionItem.
        /// </summary>
        /// <returns>Null if item not found.</returns>
        public FMCollectionElement this[object item]
        {
	        get 
	        {
                if (item == null)
                {
                    return null;
                }
                int i=-1;
                if (this.Count > 0)
                {
                    i = IndexOf(item);
                    // IndexOf already returns -1 or an in-range position. For example, with codes
                    // A, B, C, the key "B" gives 1, the key 2 gives 2 and the key 5 gives -1, so
                    // only the first two return an element.
                    if (i != -1 && i < this.Count) 
                    {
                        return (FMCollectionElement)this.List[i];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the item position or returns -1.
        /// </summary>
        /// <returns>returns the position of the item in the collection, -1 if not found</returns>
       public int IndexOf(object item)
       {
           int rc=-1;
           int i=-1;
           //must be an element value string
           if(item is string)
           {
               // Compares each element's Code with the key by ordinal string equality and stops at
               // the first hit, so with duplicate codes the earliest position wins.
               foreach (FMCollectionElement e in this)
               {
                   i++;
                   if(e.Code== item.ToString())
                   {
                       rc=i;
                       break;
                   }
               }
           }
           //must be an int
           else if(item is Int16 || item is Int32)
           {
               // An integer key is taken as a position rather than searched for, and is kept only
               // when it lies in 0..Count-1.
               rc=Convert.ToInt16(item);
               if (rc < 0 || rc >= this.Count)
               {
                   rc=-1;
               }
           }
           //must be an item
           else
           {
               // Any other key is treated as an element and resolved by its Code through the
               // string branch. A key that is not an FMCollectionElement makes the cast throw,
               // which the empty catch turns into -1.
               try
               {
                    rc = IndexOf(((FMCollectionElement)item).Code);
               }
               catch {}                 
           }
           return rc;
       }

       public void Add(object item)
       {
           //test if item is the same type as this collection method allows
           if(item.GetType().ToString() == AllowedMemberType)
           {
             this.List.Add((object)item);
           }
           else
           {
               Global.DebugMessage("FMAddIn: Add method failed due to invalid type: " + item.GetType() + ". Use " + AllowedMemberType + ".",Global.DebugMessageLevel.error);
           }
       }

       public void AddAll(object item)
       {
           if(this.GetType() == item.GetType())
           {
               // Copying the source into an ArrayList first bounds the loop. FMEnumerator reads
               // Count live, so enumerating the source directly while appending would never end
               // when item is this collection.
               foreach (FMCollectionElement e in new ArrayList((FMCollections)item))
               {
                   this.List.Add((FMCollectionElement)e);
               }
           }
           else
           {
               Global.DebugMessage("FMAddIn: AddAll method failed due to invalid type: " + item.GetType() + ". Use " + this.GetType() + ".", Global.DebugMessageLevel.error);
           }
       }

       public bool Contains(object item)
       {
           if(IndexOf(item)!=-1)
           {
               return true;
           }
           else
           {
               return false;
           }
       }

       public void Insert(int index, object item)
       {
           //test if item is the same type as this collection method allows
           if (item.GetType().ToString() == AllowedMemberType)
           {
               // An index in 0..Count inserts in place, an index past Count appends, and a
               // negative index does nothing and logs nothing. For example, with three items,
               // Insert(5, x) puts x at position 3.
               if (index >= 0)
               {
                   if (index <= this.Count)
                   {
                       this.List.Insert(index, (object)item);
                       return;
                   }
                   this.List.Add((object)item);
               }
           }
           else
           {
               Global.DebugMessage("FMAddIn: Insert method failed due to invalid type: " + item.GetType() + ". Use " + AllowedMemberType + ".", Global.DebugMessageLevel.error);
           }
       }
        public void InsertAll(int index, object item)
        {
            // i offsets each inserted element so the source order is kept. With A, B, C, D and
            // InsertAll(1, [X, Y]), X goes to 1 and Y to 2, giving A, X, Y, B, C, D.
            int i = -1; //counter var
            if(this.GetType() == item.GetType())
            {
                if(index >= 0)
                {
                    // An index at or past Count appends everything through AddAll, and a negative
                    // index is ignored without a log message.
                    if(index < this.Count)
                    {
                        foreach (FMCollectionElement e in new ArrayList((FMCollections)item))
                        {
                            i++;
                            this.List.Insert(index + i, (FMCollectionElement)e);
                        }
                    }
                    else
                    {
                        AddAll(item);
                    }
                }
            }
            else
            {
               Global.DebugMessage("FMAddIn: InsertAll method failed due to invalid type: " + item.GetType() + ". Use " + this.GetType() + ".", Global.DebugMessageLevel.error);
            }
        }

       public void Remove(object item)
       {
           int i=-1;
           // The key may be a code, a position or an element, as IndexOf accepts. A key that
           // matches nothing leaves the list unchanged.
           i = IndexOf(item);
           if(i>-1 && i< this.Count)
           {
               this.List.RemoveAt(i);
           }
       }

       public void RemoveAt(int index)
       {
           // Out-of-range positions are ignored silently instead of reaching List.RemoveAt, which
           // would throw.
           if(index>-1 && index<this.Count)
           {
               this.List.RemoveAt(index);
           }
       }

        public override string ToString()
        {
            string rc = null;
            // Each code is followed by a space, so codes A and B give "A B " with a trailing
            // space. An empty collection gives "Empty".
            if (this.Count > 0)
            {
                foreach (FMCollectionElement e in this)
                {
                    rc = rc + e.Code + " ";
                }
            }
            else
            {
                rc = "Empty";
            }
            return rc;
        }

        private string AllowedMemberType
        {
            get
            {
                // Maps each concrete subclass to the full type name its items must have. Any other
                // class gets null, which no type name equals, so Add and Insert reject everything
                // there.
                if (this is FMTablesCollection)
                {
                    return "PririTor.FMTable";
                }
                else if (this is FMCubesCollection)
                {
                    return "PririTor.FMCube";
                }
                else if (this is FMHierarchiesCollection)
                {
                    return "PririTor.FMHierarchy";
                }
                else if (this is FMMembersCollection)
                {
                    return "PririTor.FMMember";
                }
                else if (this is FMCrossingsCollection)
                {
                    return "PririTor.FMCrossing";
                }
                else
                {
                    return null;
                }
            }
        }
           
    }
       

    /// <summary>
    /// Exposed to COM under a fixed GUID with no generated class interface, so COM callers reach it
    /// only through _FMTablesCollections.
    /// </summary>
    [ComVisible(true)]
    [Guid("442237FC-893B-4521-898A-9162D535328A")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FMTablesCollection : FMCollections, _FMTablesCollections
    {
        /// <summary>
        /// Hides the base indexer to return FMTable. A key that is an FMTable is replaced by its
        /// Code, so the lookup returns the first element with that code, which need not be the same
        /// instance.
        /// </summary>
        new public FMTable this[object item]
        {
	        get 
	        {
                FMTable rcFMTable = null;
                if (item == null)
                {
                    Global.DebugMessage("FMAddIn: Table Property error. Invalid item: Null. Returning Null.", Global.DebugMessageLevel.error);
                    return rcFMTable;
                }

                if(item is FMTable)
                {
                    item = ((FMTable)item).Code;
                }

                // Integer and string keys go to the base indexer, while any other type is logged
                // and yields null. A miss is logged as well, so every null return leaves a debug
                // message.
                if(item is Int16 || item is Int32 || item is String)
                {
                    rcFMTable = (FMTable)base[item];
                }
                else
                {
                    Global.DebugMessage("FMAddIn: Table Property error. Invalid type: " + item.GetType() + ". Use Integer, String or FMTable. Returning Null.", Global.DebugMessageLevel.error);
                    return rcFMTable;
                }
                if (rcFMTable == null)
                {
                    Global.DebugMessage("FMAddIn: Table not found. Returning Null.",Global.DebugMessageLevel.error);
                }
               return rcFMTable;
            }
        }
    }

    [ComVisible(true)]
    [Guid("E125B2C1-0B27-42f9-A126-EC47892680D0")]
    [ClassInterface(ClassInterfaceType.None)]
    public class FMCubesCollection : FMCollections, _FMCubesCollections
    {
        /// <summary>
        /// Mirrors the table indexer for cubes. Null and unsupported key types are logged and
        /// return null, an FMCube key is looked up by its Code, and a miss is logged.
        /// </summary>
        new public FMCube this[object item]
        {
            get
            {
                FMCube rcFMCube = null;
                if (item == null)
                {
                    Global.DebugMessage("FMAddIn: Cube Property error. Invalid item: Null. Returning Null.", Global.DebugMessageLevel.error);
                    return rcFMCube;
                }

                if (item is FMCube)
                {
                    item = ((FMCube)item).Code;
                }

                if (item is Int16 || item is Int32 || item is String)
                {
                    rcFMCube = (FMCube)base[item];
                }
                else
                {
                    Global.DebugMessage("FMAddIn: Cube Property error. Invalid type: " + item.GetType() + ". Use Integer, String or FMCube. Returning Null.", Global.DebugMessageLevel.error);
                    return rcFMCube;
                }
                if (rcFMCube == null)
                {
                    Global.DebugMessage("FMAddin: Cube not found. Returning Null.", Global.DebugMessageLevel.error);
                }

                return rcFMCube;
            }
        }
    }

}
