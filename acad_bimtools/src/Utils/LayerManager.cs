/*
 * Finds or creates a layer by name, with each call in its own transaction. A layer that exists
 * comes back with its colour, line weight, frozen and locked state untouched; only a new layer
 * takes them from the arguments.
 */
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;

namespace acad_bimtools.Utils
{
    public class LayerManager
    {
        /// <summary>
        /// Returns the layer of that name, creating it when the drawing has none.
        /// </summary>
        public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight, bool isFrozen, bool isLocked)
        {
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)tx.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                if (layerTable.Has(name))
                {
                    // Leaving without Commit aborts the transaction on disposal, which loses
                    // nothing because only reads happened.
                    return layerTable[name];
                }
                var layer = new LayerTableRecord { Name = name, Color = color, LineWeight = lineWeight, IsFrozen = isFrozen, IsLocked = isLocked };
                layerTable.UpgradeOpen();
                var layerId = layerTable.Add(layer);
                tx.AddNewlyCreatedDBObject(layer, true);
                tx.Commit();
                return layerId;
            }
        }
    }
}
