/*
 * List-style contract for a collection of crossings: object-typed add, bulk add, insert, search
 * and removal, a count, an enumerator, and an indexer that returns FMCrossing for an object key.
 */
using System.Collections;

namespace PririTor
{
    public interface _FMCrossingsCollections
    {
        void Add(System.Object item);
        void AddAll(System.Object item);
        void Clear();
        int Count { get; }
        bool Contains(System.Object item);
        System.Collections.IEnumerator GetEnumerator();
        int IndexOf(System.Object item);
        void Insert(int index, System.Object item);
        void InsertAll(int index, System.Object item);
        FMCrossing this[System.Object item] { get; }
        void Remove(System.Object item);
        void RemoveAt(int index);
        string ToString();
    }
}
