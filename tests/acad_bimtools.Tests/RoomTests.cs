/*
 * Checks room tags and room tables as a user would make them. PLINE draws the outlines, BT_ROOMTAG
 * and BT_ROOMTABLE get typed answers, and LIST output, attribute values, table cells and model
 * space entities are read back. Model space's extension dictionary keeps text links from each
 * tag's ID_KRIVKY outline to its area attribute and from each table to its tags. Later edits to an
 * outline, whether by VERTEX or directly in a transaction, must update the area attribute and the
 * table totals. Each test begins with HostSession.Start, which clears RoomManager's in-memory link
 * maps and offers level 1 first.
 */
using System.Linq;
using acad_bimtools.Common;
using acad_bimtools.Properties;
using acad_bimtools.Room;
using Xunit;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.Geometry;

namespace acad_bimtools.Tests
{
    public class RoomTests
    {
        /// <summary>
        /// The closed outline has an area of 12000000 square units, shown as 12.00 m² once divided
        /// by 1000000.
        /// </summary>
        private static readonly string[] Rectangle = { "PLINE", "0,0", "4000,0", "4000,3000", "0,3000", "c" };

        /// <summary>
        /// A 2000 x 2000 outline, 4.00 m², lying to the right of Rectangle.
        /// </summary>
        private static readonly string[] Square = { "PLINE", "5000,0", "7000,0", "7000,2000", "5000,2000", "c" };

        /// <summary>
        /// Each tag is answered with outline, room name, level and insertion point. The second
        /// tag's empty level takes the offered default, the 2 just typed, so the rooms are numbered
        /// 2.01 and 2.02.
        /// </summary>
        private static string[] TagBoth()
        {
            return Rectangle.Concat(Square).Concat(new[] { "BT_ROOMTAG", "19", "Kitchen", "2", "1000,1000", "BT_ROOMTAG", "1A", "Bath", "", "6000,1000" }).ToArray();
        }

        /// <summary>
        /// Adds a level 2 room table at 10000,0 after both tags, followed by any further typed
        /// lines.
        /// </summary>
        private static string[] WithTable(params string[] more)
        {
            return TagBoth().Concat(new[] { "BT_ROOMTABLE", "2", "10000,0" }).Concat(more).ToArray();
        }

        /// <summary>
        /// Single throws unless exactly one attribute has the tag, so a missing or doubled
        /// attribute fails the test here.
        /// </summary>
        private static AttributeReference AttributeOf(BlockReference reference, string tag)
        {
            using (var tx = HostSession.Document.Database.TransactionManager.StartTransaction())
            {
                return reference.AttributeCollection.Select(id => (AttributeReference)tx.GetObject(id, OpenMode.ForRead)).Single(a => a.Tag == tag);
            }
        }

        /// <summary>
        /// The text that the model space dictionary should hold: curve&gt;area attribute per tag,
        /// and table&gt;tag,tag,... per table, as handle values.
        /// </summary>
        private static string[] ExpectedLinks()
        {
            // Each table entry lists all tags in model space order;
            // DictionaryTextDropsStaleEntries keeps only the first tag of it, because its table
            // was made before its second tag.
            var tags = HostSession.ModelSpace<BlockReference>();
            return new[]
            {
                string.Concat(tags.Select(r => AttributeOf(r, "ID_KRIVKY").TextString + ">" + AttributeOf(r, "PLOCHA_MISTNOSTI").Handle.Value + ";")),
                string.Concat(HostSession.ModelSpace<Table>().Select(t => t.Handle.Value + ">" + string.Concat(tags.Select(r => r.Handle.Value + ",")) + ";")),
            };
        }

        /// <summary>
        /// Changes a vertex outside any command; the tests that call this expect the tag and table
        /// to follow the edit on their own.
        /// </summary>
        private static void MoveVertex(Polyline polyline, int index, double x, double y)
        {
            using (var tx = HostSession.Document.Database.TransactionManager.StartTransaction())
            {
                ((Polyline)tx.GetObject(polyline.Id, OpenMode.ForWrite)).SetPointAt(index, new Point2d(x, y));
                tx.Commit();
            }
        }

        [Fact]
        public void RoomTagIsInsertedThroughCommand()
        {
            // The answer 19 picks the rectangle drawn just before, as its 12.00 m² area shows, and
            // level 2 makes its number 2.01.
            var output = HostSession.Start(Rectangle.Concat(new[] { "BT_ROOMTAG", "19", "Kitchen", "2", "1000,1000", "LIST" }).ToArray());

            Assert.Contains("Block \"BT_ROOM_TAG_100\"", output);
            Assert.Equal(8, output.Split("AttributeDefinition layer \"BT_Room tag\"").Length - 1);
            // The tag is inserted on layer 0 at the typed point with scale 1, while its attribute
            // definitions sit on BT_Room tag.
            Assert.Contains("BlockReference layer \"0\" \"BT_ROOM_TAG_100\" at (1000,1000,0), scale (1,1,1), rotation 0, scales 1:1", output);
            Assert.Contains("attribute CISLO_MISTNOSTI = \"2.01\" at (1000,1000,0)", output);
            // The name attribute sits 600 below the insertion point.
            Assert.Contains("attribute NAZEV_MISTNOSTI = \"Kitchen\" at (1000,400,0)", output);
            Assert.Contains("attribute PLOCHA_MISTNOSTI = \"12.00 m²\"", output);
            Assert.Contains("attribute ID_KRIVKY = \"25\"", output);
        }

        [Fact]
        public void RoomNumbersTakeTheFirstFreeNumberOfTheLevel()
        {
            // Four outlines are drawn, and tags go on the first three with levels 2, the default
            // 2, and 3.
            var output = HostSession.Start(Rectangle.Concat(Square).Concat(Rectangle).Concat(Rectangle).Concat(new[]
            {
                "BT_ROOMTAG", "19", "", "2", "0,0", "BT_ROOMTAG", "1A", "", "", "0,0", "BT_ROOMTAG", "1B", "", "3", "0,0",
            }).ToArray());
            var tags = HostSession.ModelSpace<BlockReference>();
            using (var tx = HostSession.Document.Database.TransactionManager.StartTransaction())
            {
                ((AttributeReference)tx.GetObject(AttributeOf(tags[0], "CISLO_MISTNOSTI").Id, OpenMode.ForWrite)).TextString = "2.05";
                tx.Commit();
            }

            // The finished session used up its input, so new answers are typed before the command
            // is called directly; the fourth outline is tagged on level 2.
            HostSession.Type("1C", "", "2", "0,0");
            new App().InsertRoomTag();

            // Once level 2 has been typed, the level prompt offers 2 as its default.
            Assert.Contains(LocalizationManager.GetString("PromptLevelNumber") + " <2>", output);
            // The new tag takes 2.01, the lowest free number on level 2, rather than 2.03 after
            // the highest.
            Assert.Equal(new[] { "2.05", "2.02", "3.01", "2.01" }, HostSession.ModelSpace<BlockReference>().Select(r => AttributeOf(r, "CISLO_MISTNOSTI").TextString));
        }

        [Fact]
        public void LevelTakesOnlyRoomsNumberedWithItAndADot()
        {
            var output = HostSession.Start(Rectangle.Concat(Square).Concat(new[]
            {
                "BT_ROOMTAG", "19", "Upper", "12", "1000,1000", "BT_ROOMTAG", "1A", "Ground", "1", "6000,1000", "BT_ROOMTABLE", "1", "10000,0", "LIST",
            }).ToArray());

            // Level 1 must not take 12.01, although that number starts with 1.
            Assert.Equal(new[] { "12.01", "1.01" }, HostSession.ModelSpace<BlockReference>().Select(r => AttributeOf(r, "CISLO_MISTNOSTI").TextString));
            // The table holds a header row, one room and a total row, and its total is the
            // square's 4.00.
            Assert.Contains("3 rows x 3 columns", output);
            Assert.Contains("cell [2,2] \"4.00\"", output);
        }

        [Fact]
        public void OpenPolylineAndCancelledPlacementAddNoTag()
        {
            // The empty answer ends PLINE with two points and no close, so the tag is refused and
            // the polyline remains the only entity.
            var output = HostSession.Start("PLINE", "0,0", "100,0", "", "BT_ROOMTAG", "19");
            Assert.Contains(LocalizationManager.GetString("ErrRoomTagCurveNotClosed"), output);
            Assert.Single(HostSession.ModelSpace<Entity>());

            // The answers stop before the insertion point, so that prompt gets no point and no tag
            // is inserted.
            HostSession.Start(Rectangle.Concat(new[] { "BT_ROOMTAG", "19", "Kitchen", "2" }).ToArray());
            Assert.Empty(HostSession.ModelSpace<BlockReference>());
        }

        [Fact]
        public void RoomTableIsCreatedThroughCommand()
        {
            var output = HostSession.Start(WithTable("LIST"));

            // Four rows: the header, the two rooms and the total.
            Assert.Contains("Table layer \"BT_Room table\" at (10000,0,0), style \"BT_Room table\", 4 rows x 3 columns", output);
            Assert.Contains("cell [0,0] \"No.\"", output);
            // Room cells hold field codes that point at the tags' attributes, and each expected
            // text ends with the field code followed by its value.
            Assert.Contains("Object(%<\\_ObjId", output);
            Assert.Contains(").TextString>%\" = 2.01", output);
            Assert.Contains(").TextString>%\" = Kitchen", output);
            Assert.Contains("\">%\" = 12.00", output);
            Assert.Contains(").TextString>%\" = 2.02", output);
            Assert.Contains("\">%\" = 4.00", output);
            Assert.Contains("cell [3,1] \"Total\"", output);
            // The total 16.00 is 12.00 + 4.00.
            Assert.Contains("cell [3,2] \"16.00\"", output);
            Assert.Contains($"extension dictionary BT_ROOM_TAG_DICTIONARY = \"{ExpectedLinks()[0]}\"", output);
            Assert.Contains($"extension dictionary BT_ROOM_TABLE_DICTIONARY = \"{ExpectedLinks()[1]}\"", output);
        }

        [Fact]
        public void RoomTableNeedsTagsOnTheLevel()
        {
            // With no tags the table command reports RoomLabelNotFound; with tags only on level 2,
            // asking for level 9 reports RoomLabelLevelNotFound with the 9.
            Assert.Contains(LocalizationManager.GetString("RoomLabelNotFound"), HostSession.Start("BT_ROOMTABLE", "2"));
            Assert.Contains(string.Format(LocalizationManager.GetString("RoomLabelLevelNotFound"), "9"), HostSession.Start(WithTable("BT_ROOMTABLE", "9")));
            // RFloor is a shared setting, so it is reset in finally to keep later tests at three
            // columns.
            Settings.Default.RFloor = true;
            try
            {
                var output = HostSession.Start(WithTable("LIST"));
                Assert.Contains("4 rows x 4 columns", output);
                Assert.Contains("cell [0,3] \"Floor\"", output);
            }
            finally
            {
                Settings.Default.RFloor = false;
            }
        }

        [Fact]
        public void OutlineEditUpdatesTagAndTable()
        {
            // Vertices 1 and 2 of the rectangle move to x 5000, making it 5000 x 3000 = 15.00 m²
            // and the total 15.00 + 4.00 = 19.00.
            var output = HostSession.Start(WithTable("VERTEX", "19", "1", "5000,0", "VERTEX", "19", "2", "5000,3000", "LIST"));

            Assert.Contains("attribute PLOCHA_MISTNOSTI = \"15.00 m²\"", output);
            Assert.Contains("\">%\" = 15.00", output);
            Assert.Contains("cell [3,2] \"19.00\"", output);

            using (var tx = HostSession.Document.Database.TransactionManager.StartTransaction())
            {
                ((AttributeReference)tx.GetObject(AttributeOf(HostSession.ModelSpace<BlockReference>()[1], "ID_KRIVKY").Id, OpenMode.ForWrite)).TextString = "999";
                tx.Commit();
            }
            // Moving vertex 1 back to 4000,0 leaves (0,0) (4000,0) (5000,3000) (0,3000), a
            // trapezoid of (4000 + 5000) / 2 x 3000 = 13.50 m².
            MoveVertex(HostSession.ModelSpace<Polyline>()[0], 1, 4000, 0);
            var table = HostSession.ModelSpace<Table>()[0];
            // The table is rebuilt with only the room still linked, giving three rows: the header,
            // one room and the total.
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(new[] { "", "Total", "13.50" }, Enumerable.Range(0, 3).Select(c => table.Cells[2, c].TextString));
        }

        [Fact]
        public void ReloadRestoresTheLinksOfTheDrawing()
        {
            // Searching for xception catches both Exception and exception in any printed message.
            var output = HostSession.Start(WithTable());
            Assert.DoesNotContain("xception", output);
            // Once the static maps are cleared, the links exist only in model space's dictionary,
            // and the reload must restore them from there.
            HostSession.ForgetRoomLinks();

            using (var tx = HostSession.Document.Database.TransactionManager.StartTransaction())
            {
                RoomManager.ReloadExtensionDictionary(HostSession.Document, tx);
                tx.Commit();
            }
            // The same two moves as in OutlineEditUpdatesTagAndTable must again give 15.00 m² and
            // a total of 19.00.
            MoveVertex(HostSession.ModelSpace<Polyline>()[0], 1, 5000, 0);
            MoveVertex(HostSession.ModelSpace<Polyline>()[0], 2, 5000, 3000);

            Assert.Equal("15.00 m²", AttributeOf(HostSession.ModelSpace<BlockReference>()[0], "PLOCHA_MISTNOSTI").TextString);
            Assert.Equal("19.00", HostSession.ModelSpace<Table>()[0].Cells[3, 2].TextString);
        }

        [Fact]
        public void DictionaryTextDropsStaleEntries()
        {
            // Only the rectangle is tagged and put in the level 2 table; the square is drawn last
            // and stays untagged.
            HostSession.Start(Rectangle.Concat(new[] { "BT_ROOMTAG", "19", "Kitchen", "2", "1000,1000", "BT_ROOMTABLE", "2", "10000,0" }).Concat(Square).ToArray());
            var doc = HostSession.Document;
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                var dictionary = (DBDictionary)tx.GetObject(modelSpace.ExtensionDictionary, OpenMode.ForRead);
                foreach (var key in new[] { "BT_ROOM_TAG_DICTIONARY", "BT_ROOM_TABLE_DICTIONARY" })
                {
                    var record = (Xrecord)tx.GetObject(dictionary.GetAt(key), OpenMode.ForWrite);
                    // Appends to each dictionary text one entry whose key, 999 or 997, names no
                    // object in this drawing.
                    record.Data = new ResultBuffer { new TypedValue((int)DxfCode.Text, record.Data.AsArray()[0].Value + "999>998;997>25,;") };
                }
                RoomManager.ReloadExtensionDictionary(doc, tx);
                tx.Commit();
            }

            // These are the answers for InsertRoomTag on the square (name, level and insertion
            // point); the outline is passed by its id rather than typed.
            HostSession.Type("Bath", "2", "6000,1000");
            new RoomManager(App.RoomTagBlockName).InsertRoomTag(doc, HostSession.ModelSpace<Polyline>()[1].Id, App.RoomTagBlockName);

            var expected = ExpectedLinks();
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                var dictionary = (DBDictionary)tx.GetObject(modelSpace.ExtensionDictionary, OpenMode.ForRead);
                // The tag text must list exactly the two real tags, so the 999 entry has been
                // dropped.
                Assert.Equal(expected[0], ((Xrecord)tx.GetObject(dictionary.GetAt("BT_ROOM_TAG_DICTIONARY"), OpenMode.ForRead)).Data[0].Value);
                Assert.Equal(2, expected[0].Split(';').Length - 1);
                // The table was built with the rectangle's tag only, so its entry keeps just that
                // tag, and the 997 entry has been dropped.
                Assert.Equal(expected[1].Split(',')[0] + ",;", ((Xrecord)tx.GetObject(dictionary.GetAt("BT_ROOM_TABLE_DICTIONARY"), OpenMode.ForRead)).Data[0].Value);
            }
        }
    }
}
