/*
 * Base for generators that draw an input file into a document. Each keeps the file arguments, a
 * style manager open to subclasses, and a private layer manager reached only through CreateLayer;
 * subclasses supply Generate and ShowMessage.
 */
using acad_bimtools.Utils;
using SolveRia_Common_CS;
using SolveriaTools.Common;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;

namespace acad_bimtools.Common.Generator
{
    public abstract class BaseGenerator
    {
        protected ExtractedFileArg fileArgs;

        protected StyleManager styleManager = new StyleManager();

        private LayerManager layerManager = new LayerManager();

        protected BaseGenerator(ExtractedFileArg fileArgs)
        {
            this.fileArgs = fileArgs;
        }

        public abstract void Generate(Document targetDoc, ProgressForm pf = null, Point2D transformPoint = new Point2D());

        public abstract void ShowMessage(Document targetDoc);

        protected ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight)
        {
            // New layers are neither frozen nor locked; an existing layer of that name comes back
            // unchanged.
            return layerManager.CreateLayer(doc, name, color, lineWeight, false, false);
        }
    }
}
