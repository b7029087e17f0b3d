// Stand-in for the CAD host's command line: prompts are printed and answered by lines of standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

namespace ZwSoft.ZwCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        None,
        Cancel,
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = null)
        {
            Status = status;
            StringResult = text;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default) : base(status)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class PromptStringOptions
    {
        public PromptStringOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public bool AllowSpaces { get; set; }

        public bool UseDefaultValue { get; set; }

        public string DefaultValue { get; set; }
    }

    public class PromptEntityOptions
    {
        internal readonly List<Type> AllowedClasses = new List<Type>();

        public PromptEntityOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }

        internal string RejectMessage { get; private set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        /// <summary>
        /// exactMatch is ignored, so subclasses of an allowed type are accepted even when an exact
        /// match is asked for. The host also throws if SetRejectMessage has not been called first;
        /// this stub does not check that.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => AllowedClasses.Add(type);
    }

    public class JigPromptPointOptions
    {
        public JigPromptPointOptions(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class JigPrompts
    {
        private readonly Editor editor;

        internal JigPrompts(Editor editor)
        {
            this.editor = editor;
        }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options) => editor.GetPoint(options.Message);
    }

    public abstract class EntityJig
    {
        protected EntityJig(Entity entity)
        {
            Entity = entity;
        }

        protected Entity Entity { get; }

        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);

        protected internal abstract bool Update();
    }

    public class Editor
    {
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// This is always the identity, so user coordinates are the same as world coordinates here,
        /// unlike the host, which returns the current UCS.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Write(message);

        /// <summary>
        /// AllowSpaces is ignored, and the whole trimmed line is taken as the answer. In the host,
        /// a space ends the input unless AllowSpaces is set.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            var line = Ask(options.Message + (options.UseDefaultValue ? $" <{options.DefaultValue}>" : ""));
            if (line == null)
            {
                return new PromptResult(PromptStatus.Cancel);
            }
            return new PromptResult(PromptStatus.OK, line.Length == 0 && options.UseDefaultValue ? options.DefaultValue : line);
        }

        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                var line = Ask(message);
                if (line == null || line.Length == 0)
                {
                    return new PromptPointResult(line == null ? PromptStatus.Cancel : PromptStatus.None);
                }
                if (TryParsePoint(line, out var point))
                {
                    return new PromptPointResult(PromptStatus.OK, point);
                }
                WriteMessage("\nPoint or option keyword required.");
            }
        }

        /// <summary>
        /// Selects an entity by the handle that LIST prints.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var line = Ask(options.Message);
                if (line == null || line.Length == 0)
                {
                    return new PromptEntityResult(line == null ? PromptStatus.Cancel : PromptStatus.None);
                }
                var found = long.TryParse(line, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle)
                    && document.Database.Objects.TryGetValue(handle, out var obj) && obj is Entity ? obj : null;
                if (found == null)
                {
                    WriteMessage("\nNo object found.");
                }
                else if (options.AllowedClasses.Count > 0 && !options.AllowedClasses.Any(t => t.IsInstanceOfType(found)))
                {
                    WriteMessage(options.RejectMessage);
                }
                else
                {
                    return new PromptEntityResult(PromptStatus.OK, found.Id);
                }
            }
        }

        /// <summary>
        /// Reads one point for the jig, then lets it sample and update the dragged entity.
        /// </summary>
        public PromptResult Drag(EntityJig jig)
        {
            if (jig.Sampler(new JigPrompts(this)) == SamplerStatus.Cancel)
            {
                return new PromptResult(PromptStatus.Cancel);
            }
            jig.Update();
            return new PromptResult(PromptStatus.OK);
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            var parts = text.Split(',');
            var values = new double[3];
            point = default;
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            for (var i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        private static string Ask(string message)
        {
            Console.Write(message.TrimEnd().EndsWith(":") ? message : message + ": ");
            var line = Console.ReadLine();
            if (line != null && Console.IsInputRedirected)
            {
                Console.WriteLine(line);
            }
            return line?.Trim();
        }
    }
}
