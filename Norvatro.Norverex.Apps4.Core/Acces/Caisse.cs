/*
 * Holds the state kept for one Caisse: an id, a file id, an offset, an index, an untyped
 * ArrayList, a list of offline tickets, a list of representation ids and a dictionary that maps a
 * representation id to a list of tickets. Every member is a plain get/set pair with no checks.
 * Nothing here links Tickets, RepresentationIds and TicketsByRepresentation, so whoever fills them
 * must keep them consistent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Norvatro.Norverex.Apps4.Core.Acces;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class Caisse : ICaisse
    {
        /// <summary>
        /// Only this field is set by the constructor; FileId, Offset and Index start at 0 until
        /// assigned.
        /// </summary>
        private int _id;
        private int _fileId;
        private int _offset;
        private int _index;
        /// <summary>
        /// The collections start empty, but their setters replace the instance outright, so after
        /// an assignment the caller and this object share the same list, and a null can be stored.
        /// </summary>
        private ArrayList _file = new ArrayList();
        private IList<ITicketOffline> _tickets = new List<ITicketOffline>();

        private IList<int> _representationIds = new List<int>();
        /// <summary>
        /// Each key maps to its own list, and adding a key here does not add that id to
        /// RepresentationIds.
        /// </summary>
        private Dictionary<int, IList<ITicketOffline>> _ticketsByRepresentation = new Dictionary<int, IList<ITicketOffline>>();

        public Caisse(int idCaisse)
        {
            _id = idCaisse;
        }

        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        public int FileId
        {
            get
            {
                return _fileId;
            }
            set
            {
                _fileId = value;
            }
        }
        public int Offset
        {
            get
            {
                return _offset;
            }
            set
            {
                _offset = value;
            }
        }
        public int Index
        {
            get
            {
                return _index;
            }
            set
            {
                _index = value;
            }
        }

        public ArrayList File
        {
            get
            {
                return _file;
            }
            set
            {
                _file = value;
            }
        }

        public IList<ITicketOffline> Tickets
        {
            get
            {
                return _tickets;
            }
            set
            {
                _tickets = value;
            }
        }

        public IList<int> RepresentationIds
        {
            get
            {
                return _representationIds;
            }
            set
            {
                _representationIds = value;
            }
        }

        public Dictionary<int, IList<ITicketOffline>> TicketsByRepresentation
        {
            get
            {
                return _ticketsByRepresentation;
            }
            set
            {
                _ticketsByRepresentation = value;
            }
        }
    }
}
