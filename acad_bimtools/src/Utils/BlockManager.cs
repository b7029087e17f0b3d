/*
 * Adds attribute definitions to a block definition. Each new definition is appended to the block
 * and registered with the database's top transaction, so a transaction must be open, and its
 * commit keeps the definition.
 */
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

namespace acad_bimtools.Utils
{
    public class BlockManager
    {
        /// <summary>
        /// Appends an attribute definition to a block that is open for write in the current transaction.
        /// </summary>
        public void CreateAttribute(BlockTableRecord btr, Point3d position, BlockAttribute attribute, ObjectId layerId, ObjectId textStyleId)
        {
            using (var definition = new AttributeDefinition())
            {
                definition.Position = position;
                definition.Tag = attribute.Tag;
                definition.Prompt = attribute.Prompt;
                definition.TextString = attribute.Text;
                definition.Height = attribute.TextHeight;
                definition.WidthFactor = attribute.WidthFactor;
                // The two flags are set independently, so AbsolutelyHidden hides the attribute
                // whatever IsHidden says.
                definition.Invisible = attribute.IsHidden;
                definition.Visible = !attribute.AbsolutelyHidden;
                definition.LayerId = layerId;
                definition.TextStyleId = textStyleId;
                btr.AppendEntity(definition);
                // Runs after AppendEntity has given the definition its place in the block.
                btr.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(definition, true);
            }
        }
    }
}
