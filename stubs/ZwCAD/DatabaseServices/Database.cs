// Stand-in for the CAD host's drawing database: objects with ids, handles and owners, and transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using ZwSoft.ZwCAD.Colors;

namespace ZwSoft.ZwCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite,
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        public static readonly ObjectId Null = new ObjectId(IntPtr.Zero);

        public ObjectId(IntPtr oldId)
        {
            OldIdPtr = oldId;
        }

        public IntPtr OldIdPtr { get; }

        public bool IsNull => OldIdPtr == IntPtr.Zero;

        public bool IsErased => DBObject.Find(this) == null;

        public DBObject GetObject(OpenMode mode)
        {
            var found = DBObject.Find(this) ?? throw new InvalidOperationException("eWasErased");
            return found.Database.TransactionManager.TopTransaction.GetObject(this, mode);
        }

        public bool Equals(ObjectId other) => OldIdPtr == other.OldIdPtr;

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => OldIdPtr.GetHashCode();

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    public class DBObject : IDisposable
    {
        private static readonly Dictionary<IntPtr, DBObject> Registry = new Dictionary<IntPtr, DBObject>();
        private static long lastPointer = 0x1000;

        public ObjectId Id { get; private set; }

        public ObjectId ObjectId => Id;

        public ObjectId OwnerId { get; private set; }

        public Database Database { get; private set; }

        public Handle Handle { get; private set; }

        public ObjectId ExtensionDictionary { get; private set; }

        internal static DBObject Find(ObjectId id) => Registry.TryGetValue(id.OldIdPtr, out var found) ? found : null;

        public void CreateExtensionDictionary()
        {
            if (ExtensionDictionary.IsNull)
            {
                ExtensionDictionary = Adopt(new DBDictionary(), () => ExtensionDictionary = ObjectId.Null);
            }
        }

        /// <summary>
        /// Only records the object as written by the top transaction here; in the host it switches
        /// an object opened for read to write access.
        /// </summary>
        public void UpgradeOpen() => Database.TransactionManager.TopTransaction?.MarkWritten(this);

        /// <summary>
        /// Does nothing here; in the host it returns an object opened for write to read access.
        /// </summary>
        public void DowngradeOpen()
        {
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Puts a new object into this object's database, owned by this object; an abort of the
        /// transaction in progress detaches it and removes it again.
        /// </summary>
        internal ObjectId Adopt(DBObject child, Action detach)
        {
            child.Attach(Database, Id);
            Database.Record(() =>
            {
                detach();
                child.Remove();
            });
            return child.Id;
        }

        internal void Attach(Database db, ObjectId owner)
        {
            if (Id.IsNull)
            {
                Database = db;
                Id = new ObjectId(new IntPtr(++lastPointer));
                Handle = new Handle(db.NextHandle());
                Registry[Id.OldIdPtr] = this;
                db.Objects[Handle.Value] = this;
            }
            OwnerId = owner;
        }

        private void Remove()
        {
            Registry.Remove(Id.OldIdPtr);
            Database.Objects.Remove(Handle.Value);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly TransactionManager manager;
        private readonly List<Action> undo = new List<Action>();
        private readonly HashSet<DBObject> written = new HashSet<DBObject>();
        private readonly HashSet<DBObject> added = new HashSet<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Either mode returns the same object and enforces nothing, so setting a property on an
        /// object opened for read works here, while the host throws eNotOpenForWrite.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var found = DBObject.Find(id) ?? throw new InvalidOperationException("eWasErased");
            if (mode == OpenMode.ForWrite)
            {
                MarkWritten(found);
            }
            return found;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
            {
                added.Add(obj);
            }
        }

        /// <summary>
        /// A nested transaction hands its work to the outer one; the outermost raises
        /// ObjectModified for each object that existed before and was opened for write.
        /// </summary>
        public void Commit()
        {
            End();
            var outer = manager.TopTransaction;
            if (outer != null)
            {
                outer.undo.AddRange(undo);
                outer.added.UnionWith(added);
                outer.written.UnionWith(written);
                return;
            }
            foreach (var obj in written.Where(o => !added.Contains(o) && DBObject.Find(o.Id) != null))
            {
                obj.Database.RaiseObjectModified(obj);
            }
        }

        /// <summary>
        /// Undoes only recorded adoptions, newest first, so changed properties of existing objects
        /// stay changed; the host's abort rolls back every change made in the transaction.
        /// </summary>
        public void Abort()
        {
            if (!ended)
            {
                End();
                for (var i = undo.Count - 1; i >= 0; i--)
                {
                    undo[i]();
                }
            }
        }

        public void Dispose() => Abort();

        internal void Record(Action action) => undo.Add(action);

        internal void MarkWritten(DBObject obj) => written.Add(obj);

        private void End()
        {
            ended = true;
            manager.Pop(this);
        }
    }

    public class TransactionManager
    {
        private readonly Stack<Transaction> open = new Stack<Transaction>();

        public Transaction TopTransaction => open.Count > 0 ? open.Peek() : null;

        public Transaction StartTransaction()
        {
            var tx = new Transaction(this);
            open.Push(tx);
            return tx;
        }

        internal void Pop(Transaction tx)
        {
            if (open.Count > 0 && open.Peek() == tx)
            {
                open.Pop();
            }
        }
    }

    public class Database : IDisposable
    {
        private long lastHandle = 0x10;

        public Database()
        {
            TransactionManager = new TransactionManager();
            ObjectContextManager = new ObjectContextManager();
            var blockTable = new BlockTable();
            blockTable.Attach(this, ObjectId.Null);
            BlockTableId = blockTable.Id;
            var layerTable = new LayerTable();
            layerTable.Attach(this, ObjectId.Null);
            LayerTableId = layerTable.Id;
            var textStyleTable = new TextStyleTable();
            textStyleTable.Attach(this, ObjectId.Null);
            TextStyleTableId = textStyleTable.Id;
            var namedObjects = new DBDictionary();
            namedObjects.Attach(this, ObjectId.Null);
            NamedObjectsDictionaryId = namedObjects.Id;
            TableStyleDictionaryId = namedObjects.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            Clayer = layerTable.Add(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7) });
            CurrentSpaceId = blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public event EventHandler<ObjectEventArgs> ObjectModified;

        public TransactionManager TransactionManager { get; }

        public ObjectContextManager ObjectContextManager { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId LayerTableId { get; }

        public ObjectId TextStyleTableId { get; }

        public ObjectId NamedObjectsDictionaryId { get; }

        public ObjectId TableStyleDictionaryId { get; }

        public ObjectId Clayer { get; set; }

        public ObjectId CurrentSpaceId { get; }

        internal Dictionary<long, DBObject> Objects { get; } = new Dictionary<long, DBObject>();

        /// <summary>
        /// createIfNotFound and the last argument are ignored here, so an unknown handle always
        /// throws; in the host, createIfNotFound set to true makes an id for that handle.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int reserved)
        {
            if (Objects.TryGetValue(handle.Value, out var found))
            {
                return found.Id;
            }
            throw new InvalidOperationException("eUnknownHandle");
        }

        public void Dispose()
        {
        }

        internal long NextHandle() => ++lastHandle;

        internal void Record(Action undo) => TransactionManager.TopTransaction?.Record(undo);

        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
    }
}
