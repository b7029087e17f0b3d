// Stand-in for the CAD host's application services: the document manager and its drawings.
using System;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;

namespace ZwSoft.ZwCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentCollection
    {
        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;

        public Document MdiActiveDocument { get; private set; }

        /// <summary>
        /// Opens a new empty drawing and makes it the active one.
        /// </summary>
        public Document Add(string name)
        {
            MdiActiveDocument = new Document(name);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            return MdiActiveDocument;
        }
    }

    public class Document
    {
        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(this);
        }

        public string Name { get; }

        public Database Database { get; }

        public Editor Editor { get; }

        /// <summary>
        /// Takes no lock here; the host's lock holds the drawing until it is disposed.
        /// </summary>
        public IDisposable LockDocument() => new DocumentLock();

        /// <summary>
        /// Only echoes the string here; the host queues it as command input.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => Editor.WriteMessage("\n" + command);

        private class DocumentLock : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
