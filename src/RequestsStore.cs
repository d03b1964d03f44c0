/*
 * Keeps requests in insertion order and also indexed by marker. A linked list holds the order, and
 * a dictionary maps each marker to its list node, so Remove needs no search.
 */
using System.Collections.Generic;
using System.Linq;

namespace RALSANIX.ASTS.Client
{
    public class RequestsStore
    {
        private readonly Dictionary<string, LinkedListNode<Request>> map = new Dictionary<string, LinkedListNode<Request>>();
        private readonly LinkedList<Request> requests = new LinkedList<Request>();

        public int Count => requests.Count;

        public Request this[string marker]
        {
            get
            {
                if (!map.TryGetValue(marker, out LinkedListNode<Request> p))
                {
                    return null;
                }
                return p.Value;
            }
        }

        public void Add(string marker, Request request)
        {
            LinkedListNode<Request> p = requests.AddLast(request);
            // A duplicate or null marker makes map.Add throw, so the node just appended is removed
            // before rethrowing to keep the list and the map in step.
            try
            {
                map.Add(marker, p);
            }
            catch
            {
                requests.Remove(p);
                throw;
            }
        }

        public void Remove(string marker)
        {
            // A marker that is not stored makes this indexer throw KeyNotFoundException before
            // anything changes.
            LinkedListNode<Request> p = map[marker];
            requests.Remove(p);
            map.Remove(marker);
        }

        public IList<Request> ToList()
        {
            return requests.ToList();
        }

        public void Clear()
        {
            map.Clear();
            requests.Clear();
        }
    }
}
