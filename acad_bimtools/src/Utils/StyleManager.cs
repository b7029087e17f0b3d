/*
 * Finds or creates named text styles and table styles, with each call in its own transaction that
 * commits only when something was added. An existing style is returned with its settings as they
 * are, so a later call with another height or font changes nothing.
 */
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;

namespace acad_bimtools.Utils
{
    public class StyleManager
    {
        /// <summary>
        /// Returns the text style of that name, creating it when the drawing has none.
        /// </summary>
        public ObjectId CreateTextStyle(Document doc, string name, double height, string font, bool bold, bool italic, double widthFactor, double obliqueAngle = 0)
        {
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var styleTable = (TextStyleTable)tx.GetObject(doc.Database.TextStyleTableId, OpenMode.ForRead);
                if (styleTable.Has(name))
                {
                    return styleTable[name];
                }
                // A TextSize of 0 leaves the height to be set on each text that uses the style.
                var style = new TextStyleTableRecord
                {
                    Name = name,
                    TextSize = height,
                    Font = new FontDescriptor(font, bold, italic, 0, 0),
                    XScale = widthFactor,
                    ObliquingAngle = obliqueAngle,
                };
                styleTable.UpgradeOpen();
                var styleId = styleTable.Add(style);
                tx.AddNewlyCreatedDBObject(style, true);
                tx.Commit();
                return styleId;
            }
        }

        /// <summary>
        /// Returns the table style of that name, creating it when the drawing has none.
        /// </summary>
        public ObjectId CreateTableStyle(Document doc, string name)
        {
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var styles = (DBDictionary)tx.GetObject(doc.Database.TableStyleDictionaryId, OpenMode.ForRead);
                if (styles.Contains(name))
                {
                    return styles.GetAt(name);
                }
                styles.UpgradeOpen();
                var style = new TableStyle { Name = name };
                var styleId = styles.SetAt(name, style);
                tx.AddNewlyCreatedDBObject(style, true);
                tx.Commit();
                return styleId;
            }
        }
    }
}
