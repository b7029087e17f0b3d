/*
 * Drives an interactive drag of a block reference. Run hands the jig to the editor, which calls
 * Sampler for each cursor point and calls Update only after Sampler reports a change. Update moves
 * the block and places every attribute reference from its definition. The caller's transaction and
 * attribute-to-definition id map are used on each update, so the transaction must stay open until
 * Run returns.
 */
using System.Collections.Generic;
using acad_bimtools.Common;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;

namespace acad_bimtools.Utils
{
    /// <summary>
    /// Drags a block reference to its insertion point, moving its attributes with it.
    /// </summary>
    public class BlockEntityJig : EntityJig
    {
        private Matrix3d ucs;
        private Transaction tx;
        private Dictionary<ObjectId, ObjectId> attributeToDefinition;
        /// <summary>
        /// Seeded with the block's own position, so a cursor still on that point reports NoChange.
        /// </summary>
        private Point3d position;

        public BlockEntityJig(Matrix3d ucs, Transaction tx, BlockReference blockReference, Dictionary<ObjectId, ObjectId> attributeToDefinition)
            : base(blockReference)
        {
            this.ucs = ucs;
            this.tx = tx;
            this.attributeToDefinition = attributeToDefinition;
            position = blockReference.Position;
        }

        public PromptStatus Run()
        {
            return Application.DocumentManager.MdiActiveDocument.Editor.Drag(this).Status;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var result = prompts.AcquirePoint(new JigPromptPointOptions("\n" + LocalizationManager.GetString("PromptInsertionPoint")));
            if (result.Status != PromptStatus.OK)
            {
                return SamplerStatus.Cancel;
            }
            var point = result.Value.TransformBy(ucs);
            if (point.Equals(position))
            {
                return SamplerStatus.NoChange;
            }
            position = point;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            var blockReference = (BlockReference)Entity;
            // Position is set first so that BlockTransform below already includes the new point.
            blockReference.Position = position;
            foreach (var pair in attributeToDefinition)
            {
                var definition = (AttributeDefinition)tx.GetObject(pair.Value, OpenMode.ForRead);
                var attribute = (AttributeReference)tx.GetObject(pair.Key, OpenMode.ForWrite);
                // Definitions hold positions in block space; the block transform carries them,
                // with the block's scale and rotation, to where the block now stands.
                attribute.Position = definition.Position.TransformBy(blockReference.BlockTransform);
            }
            return true;
        }
    }
}
