/*
 * Creates room tags for closed polylines and room schedule tables in a ZwCAD drawing, and keeps
 * their area texts current. InsertRoomTag prompts for a room name and a level, builds or reuses
 * the tag block, picks the next free two-digit number on that level, fills the attributes and lets
 * the user drag the tag into place. CreateRoomTable gathers the tags of one level into a table
 * whose cells are fields pointing at the tag attributes. Two static maps, curve to area attribute
 * and table to its tag references, are shared by every instance and by the ObjectModified handler,
 * which rewrites the area text and refills every known table when a mapped curve changes.
 * In-memory ids last only one session, so the maps are saved as handle strings in Xrecords on the
 * model-space extension dictionary. ReloadExtensionDictionary rebuilds them and hooks the handler
 * for a reopened drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SolveRia_Common_CS;


using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.Colors;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using acad_bimtools.Common;
using acad_bimtools.Utils;
using Exception = System.Exception;
using Settings = acad_bimtools.Properties.Settings;

namespace acad_bimtools.Room
{
    /// <summary>
    /// Instance state is only a block name and a BlockManager; the curve and table maps live in
    /// static fields, so every RoomManager and the static event handler see the same relations.
    /// </summary>
    public class RoomManager
    {
        #region Fields and Constructors



        /// <summary>
        /// Key of the annotation scale context collection; its CurrentContext is given to a new tag
        /// reference whose block is not annotative.
        /// </summary>
        private const string annoScalesDict = "ACDB_ANNOTATIONSCALES";

        /// <summary>
        /// Room block name.
        /// </summary>
        private string roomBlock;

        /// <summary>
        /// Used only while building a new tag block definition, to add each attribute definition on
        /// the given layer and text style.
        /// </summary>
        private BlockManager blockManager;

        /// <summary>
        /// RoomManager constructor.
        /// </summary>
        /// <param name="roomBlock">Room block name</param>
        public RoomManager(string roomBlock)
        {
            this.roomBlock = roomBlock;
            blockManager = new BlockManager();
        }


        #endregion

        #region Room tag
        /// <summary>
        /// Has the same effect as InsertRoomTag, to which it forwards its arguments unchanged.
        /// </summary>
        public void InsertNewRoomTag(Document doc, ObjectId curveId, string blockName)
        {
            InsertRoomTag(doc, curveId, blockName);
        }

        /// <summary>
        /// Insert room tag to existing curve
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="curveId"></param>
        /// <param name="blockName"></param>
        public void InsertRoomTag(Document doc, ObjectId curveId, string blockName)
        {
            // Settings.Scale drives every size below; with Scale 100, for example, the style is
            // named BT_100 with a height of 300.
            Settings settings = Settings.Default;
            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                // The id must refer to a Polyline; the Closed check rejects an open one with a
                // localized exception before any prompt is shown.
                Polyline closedPolyline = tx.GetObject(curveId, OpenMode.ForRead) as Polyline;
                if (!closedPolyline.Closed)
                {
                    throw new Exception("\n" + LocalizationManager.GetString("ErrRoomTagCurveNotClosed"));
                }

                // Promt room name
                PromptStringOptions promptOptRoomName = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptRoomNumber"));
                promptOptRoomName.AllowSpaces = true;
                // The default lets Enter accept the localized word for room as the name.
                promptOptRoomName.UseDefaultValue = true;
                promptOptRoomName.DefaultValue = LocalizationManager.GetString("Room");
                PromptResult roomNameResult = doc.Editor.GetString(promptOptRoomName);
                if (roomNameResult.Status != PromptStatus.OK)
                {
                    // Returning inside the using disposes the transaction uncommitted, so nothing
                    // from this call is kept.
                    return;
                }

                //Insert level
                PromptStringOptions promptOptLevelNr = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptLevelNumber"));
                promptOptLevelNr.UseDefaultValue = true;
                // The last level entered, held in App.roomLevel, is offered again; after a
                // successful prompt it is replaced, so the next tag or table defaults to it.
                promptOptLevelNr.DefaultValue = App.roomLevel;
                PromptResult levelNrResult = doc.Editor.GetString(promptOptLevelNr);
                if (levelNrResult.Status != PromptStatus.OK)
                {
                    return;
                }
                App.roomLevel = levelNrResult.StringResult;

                // Text style
                StyleManager styleManager = new StyleManager();
                var textStyleBlockId = styleManager.CreateTextStyle(doc,
                     string.Format("BT_{0}", settings.Scale),
                    settings.Scale * 3,
                    settings.Font,
                    false,
                    false,
                    settings.WidthFactor, 0);

                LayerManager layerManager = new LayerManager();
                // Tag attributes go on a BT_-prefixed layer named from a localized resource;
                // CreateLayer returns the layer id that the attribute definitions use.
                var layerId = layerManager.CreateLayer(doc, "BT_" + LocalizationManager.GetString("RoomTagBlock"), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015, false, false);
                BlockTable blkTable = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                // An existing definition named blockName_Scale is reused, otherwise it is built
                // here, so the attributes and layout fixed when it was first created stay for all
                // later tags at that scale.
                var blockRecordId = GetRoomTagBlockId(blockName, blkTable, tx, layerId, textStyleBlockId);
                BlockTableRecord roomTagBlock = (BlockTableRecord)tx.GetObject(blockRecordId, OpenMode.ForRead);
                // This is computed from references already in the drawing, before the new
                // reference exists, so the new tag never counts itself.
                var roomNmb = GetRoomNumber(levelNrResult.StringResult, roomTagBlock, tx);

                using (var btr = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                {

                    // The area is read once here; later changes to the curve reach the attribute
                    // through ObjectModified.
                    var poliArea = closedPolyline.Area;


                    // Add event

                    doc.Database.ObjectModified -= ObjectModified;
                    // Unsubscribing first keeps the handler attached exactly once, however many
                    // tags are inserted.
                    doc.Database.ObjectModified += ObjectModified;

                    // The reference is created at the origin and moved into the current UCS; the
                    // jig sets its real position later.
                    BlockReference blockRef = new BlockReference(new Point3d(), roomTagBlock.ObjectId);
                    blockRef.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    btr.AppendEntity(blockRef);
                    tx.AddNewlyCreatedDBObject(blockRef, true);

                    //Set as annotative block

                    if (roomTagBlock.Annotative == AnnotativeStates.False)
                    {
                        // Get the current size context of the work space
                        ObjectContextCollection contextCollection = doc.Database.ObjectContextManager.GetContextCollection(annoScalesDict);

                        // Set our BlockReference's context to the current drawing context
                        blockRef.AddContext(contextCollection.CurrentContext);

                    }
                    else
                    {
                        // For any annotative state other than False, no scale context is added;
                        // the reference is kept at scale 1 and made invisible.
                        blockRef.ScaleFactors = new Scale3d(1);
                        blockRef.Visible = false;
                    }


                    // Pairs each appended attribute reference with the definition it came from;
                    // BlockEntityJig receives this map together with the block reference.
                    Dictionary<ObjectId, ObjectId> xAttrToOriginalAttrReferenceMapping = new Dictionary<ObjectId, ObjectId>();
                    if (roomTagBlock.HasAttributeDefinitions)
                    {
                        foreach (ObjectId id in roomTagBlock)
                        {

                            // Block entities that are not attribute definitions come back null
                            // from the as-cast and are skipped, as are constant definitions.
                            AttributeDefinition ad = tx.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            // Updating block attributes
                            if (ad != null && !ad.Constant)
                            {
                                AttributeReference ar = new AttributeReference();
                                // Takes position, height and style from the definition,
                                // transformed by the reference's block transform.
                                ar.SetAttributeFromBlock(ad, blockRef.BlockTransform);
                                ar.TextString = ad.TextString;
                                switch (ad.Tag)
                                {
                                    case "PLOCHA_MISTNOSTI":
                                        // For example, an area of 12,500,000 gives 12.5, written
                                        // as "12.50 m²"; N2 uses the current culture's separators.
                                        var area = poliArea / 1000000;
                                        ar.TextString = area.ToString("N2") + " m²";
                                        break;
                                    case "NAZEV_MISTNOSTI":
                                        ar.TextString = roomNameResult.StringResult;
                                        break;
                                    case "CISLO_MISTNOSTI":
                                        // With level "2" and room number 3 this yields "2.03";
                                        // GetRoomNumber reads these last two digits back.
                                        ar.TextString = levelNrResult.StringResult + "." + string.Format("{0:00}", roomNmb);
                                        break;
                                    case "ID_KRIVKY":
                                        // The handle value is written in decimal;
                                        // FillRoomTableData parses it back with Convert.ToInt64 to
                                        // find the curve.
                                        ar.TextString = closedPolyline.Handle.Value.ToString();
                                        break;
                                    default:
                                        ar.TextString = ad.TextString;
                                        break;
                                }

                                ObjectId attributeId = blockRef.AttributeCollection.AppendAttribute(ar);
                                if (ad.Tag == "PLOCHA_MISTNOSTI")
                                {
                                    // Stale pairs are dropped before the new pair is recorded.
                                    CleanupDictionary(doc, tx);
                                    // Keyed by in-session id pointers: ObjectModified looks up the
                                    // modified curve here to find this area attribute. ar.Id is
                                    // already valid because AppendAttribute has just added the
                                    // attribute to the database.
                                    mCurveIdToTextRefId[closedPolyline.Id.OldIdPtr] = ar.Id.OldIdPtr;
                                    // Writes both maps as handle strings into the model-space
                                    // extension dictionary within this same transaction.
                                    UpdateExtensionDictionary(doc, tx);
                                }

                                tx.AddNewlyCreatedDBObject(ar, true);

                                xAttrToOriginalAttrReferenceMapping.Add(attributeId, ad.ObjectId);
                            }
                        }
                    }
                    // Bring in a jig for dragging the block plus attached attributes around.
                    BlockEntityJig blockJig =
                        new BlockEntityJig(doc.Editor.CurrentUserCoordinateSystem, tx, blockRef, xAttrToOriginalAttrReferenceMapping);
                    // If the drag is cancelled, returning skips Commit, so the reference, its
                    // attributes and the saved dictionary text are all discarded.
                    if (blockJig.Run() != PromptStatus.OK)
                    {
                        return;
                    }
                }

                tx.Commit();
            }
        }

        /// <summary>
        /// Static handler on Database.ObjectModified, keyed by the id pointer of the modified
        /// object; objects that are not in the curve map are ignored.
        /// </summary>
        public static void ObjectModified(object sender, ObjectEventArgs args)
        {
            var id = args.DBObject.Id.OldIdPtr;
            if (mCurveIdToTextRefId.ContainsKey(id))
            {
                // The active document is used only to resolve curve handles inside
                // FillRoomTableData.
                Document doc = ZwSoft.ZwCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;

                var attrRefId = mCurveIdToTextRefId[id];

                try
                {
                    Polyline poli = args.DBObject as Polyline;

                    using (Transaction tx = args.DBObject.Database.TransactionManager.StartTransaction())
                    {

                        // Every stored table is refilled, not only the tables that list this
                        // curve's tag, so all totals follow the change.
                        if (mTables.Count > 0)
                        {
                            foreach (var table in mTables)
                            {
                                var acadTable = tx.GetObject(table.Key, OpenMode.ForWrite) as ZwSoft.ZwCAD.DatabaseServices.Table;

                                var tableData = mTables[table.Key];
                                // Columns are re-read from the current settings at each refill.
                                var tcs = GetTableColumns();
                                FillRoomTableData(doc, tx, tableData.objIds, acadTable, tcs);
                            }
                        }

                        // The stored pointer is turned back into an ObjectId, which holds only
                        // within the session that recorded it; handles are what get saved for
                        // later sessions.
                        var refId = new ObjectId(attrRefId);
                        AttributeReference ar = tx.GetObject(refId, OpenMode.ForWrite) as AttributeReference;
                        // Uses the same division and N2 formatting as at insertion.
                        var area = poli.Area / 1000000;
                        ar.TextString = area.ToString("N2") + " m²";

                        tx.Commit();
                    }
                }
                catch (Exception e)
                {
                    // Any failure is only written to the console, and the exception does not leave
                    // the handler.
                    System.Console.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Rebuilds both static maps from the Xrecords saved by UpdateExtensionDictionary, using
        /// the caller's transaction; nothing here commits it.
        /// </summary>
        public static void ReloadExtensionDictionary(Document doc, Transaction tx)
        {
            // Removing the handler before adding it means repeated calls never subscribe it twice.
            doc.Database.ObjectModified -= ObjectModified;
            doc.Database.ObjectModified += ObjectModified;

            try
            {
                using (doc.LockDocument())
                {
                    using (BlockTable blockTable = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
                    using (BlockTableRecord blockTableRecord = blockTable[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite) as BlockTableRecord)
                    {
                        // When model space has no extension dictionary, an empty one is created,
                        // so the lookups below find no keys instead of failing.
                        if (blockTableRecord.ExtensionDictionary == ObjectId.Null)
                        {
                            try
                            {
                                blockTableRecord.UpgradeOpen();
                                blockTableRecord.CreateExtensionDictionary();
                                blockTableRecord.DowngradeOpen();
                            }
                            catch (System.Exception e)
                            {
                                System.Console.WriteLine(e.ToString());
                            }
                        }

                        // Reload dictionary item for curveId<->textRefId
                        var key = "BT_ROOM_TAG_DICTIONARY";
                        DBDictionary extensionDictionary = tx.GetObject(blockTableRecord.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extensionDictionary.Contains(key))
                        {
                            ObjectId id = extensionDictionary.GetAt(key);

                            Xrecord xRecord = tx.GetObject(id, OpenMode.ForRead) as Xrecord;
                            using (ResultBuffer value = xRecord.Data)
                            {
                                TypedValue[] values = value.AsArray();
                                // Only the first typed value is read; its text holds all the
                                // pairs.
                                string d = values[0].Value as string;
                                ProcessValueToDictionary(doc, d);
                            }
                        }

                        // Reload dictionary item for tableId<->curveIds
                        var keyTable = "BT_ROOM_TABLE_DICTIONARY";
                        DBDictionary extensionDictionaryTable = tx.GetObject(blockTableRecord.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extensionDictionaryTable.Contains(keyTable))
                        {
                            ObjectId id = extensionDictionaryTable.GetAt(keyTable);

                            Xrecord xRecord = tx.GetObject(id, OpenMode.ForRead) as Xrecord;
                            using (ResultBuffer value = xRecord.Data)
                            {
                                TypedValue[] values = value.AsArray();
                                string d = values[0].Value as string;
                                ProcessValueToTableDictionary(doc, d);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Parses "curveHandle&gt;textHandle;" pairs of decimal handle values;
        /// "1234&gt;1240;1300&gt;1306;", for example, gives two entries. The map is cleared first
        /// so that it mirrors the saved string, and pieces without '&gt;', such as the empty one
        /// after the last semicolon, are ignored.
        /// </summary>
        private static void ProcessValueToDictionary(Document doc, string value)
        {
            mCurveIdToTextRefId.Clear();
            var entries = value.Split(';');
            foreach (var entry in entries)
            {
                if (entry.Contains(">"))
                {
                    var ids = entry.Split('>');
                    var curveVal = Convert.ToInt64(ids[0]);
                    var textVal = Convert.ToInt64(ids[1]);
                    // A handle that no longer resolves, or a curve key that is already present,
                    // throws here, and only that pair is dropped.
                    try
                    {
                        var curveOid = getObjectForHandle(doc, curveVal);
                        var textOid = getObjectForHandle(doc, textVal);
                        mCurveIdToTextRefId.Add(curveOid, textOid);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Parses "tableHandle&gt;h1,h2,;" entries. The trailing comma yields an empty piece whose
        /// Convert.ToInt64 throws and is skipped, as is any reference handle that doesn't resolve,
        /// so a table keeps whichever references still exist.
        /// </summary>
        private static void ProcessValueToTableDictionary(Document doc, string value)
        {
            mTables.Clear();
            var entries = value.Split(';');
            foreach (var entry in entries)
            {
                if (entry.Contains(">"))
                {
                    var parts = entry.Split('>');

                    try
                    {
                        var tableVal = Convert.ToInt64(parts[0]);
                        var tableOid = getObjectForHandle(doc, tableVal);
                        var curves = parts[1].Split(',');
                        List<ObjectId> curveIds = new List<ObjectId>();
                        foreach (var curve in curves)
                        {
                            try
                            {
                                var curveVal = Convert.ToInt64(curve);
                                var curveOid = getObjectForHandle(doc, curveVal);

                                curveIds.Add(new ObjectId(curveOid));
                            }
                            catch (Exception)
                            {
                            }
                        }

                        var tableData = new TableData();
                        tableData.objIds = curveIds;

                        // An unresolved or duplicate table handle sends the whole entry to the
                        // outer catch.
                        mTables.Add(new ObjectId(tableOid), tableData);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Turns a persisted handle into the current session's id pointer; createIfNotFound is
        /// false, so no object is created for an unknown handle.
        /// </summary>
        private static IntPtr getObjectForHandle(Document doc, long val)
        {
            Handle h = new Handle(val);
            return doc.Database.GetObjectId(false, h, 0).OldIdPtr;
        }

        /// <summary>
        /// Serializes both static maps after dropping entries whose objects can't be opened; each
        /// call replaces the stored Xrecords with the full current contents.
        /// </summary>
        private static void UpdateExtensionDictionary(Document doc, Transaction tx)
        {
            CleanupDictionary(doc, tx);

            var outValue = "";
            foreach (var pair in mCurveIdToTextRefId)
            {
                try
                {
                    var curveHandle = getHandleForObject(doc, tx, pair.Key);
                    var textHandle = getHandleForObject(doc, tx, pair.Value);
                    // For example, curve handle 1234 and attribute handle 1240 append
                    // "1234>1240;".
                    outValue += curveHandle + ">" + textHandle + ";";
                }
                catch (Exception)
                {
                    mCurveIdToTextRefId.Remove(pair.Key);
                }
            }

            var tableOutValue = "";
            foreach (var pair in mTables)
            {
                try
                {
                    var tableHandle = getHandleForObject(doc, tx, pair.Key.OldIdPtr);
                    // For example, table 2000 with references 2010 and 2020 gives
                    // "2000>2010,2020,;".
                    tableOutValue += tableHandle + ">";
                    foreach (var obj in pair.Value.objIds)
                    {
                        var curveHandle = getHandleForObject(doc, tx, obj.OldIdPtr);
                        tableOutValue += curveHandle + ",";
                    }
                    tableOutValue += ";";
                }
                catch (Exception)
                {
                    mTables.Remove(pair.Key);
                }

            }

            using (BlockTable blockTable = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
            using (BlockTableRecord blockTableRecord = blockTable[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite) as BlockTableRecord)
            { 
                if (blockTableRecord.ExtensionDictionary == ObjectId.Null)
                {
                    blockTableRecord.UpgradeOpen();
                    blockTableRecord.CreateExtensionDictionary();
                    blockTableRecord.DowngradeOpen();
                }



                // Save Curves<->TextReference relations to dictionary
                var key = "BT_ROOM_TAG_DICTIONARY";
                DBDictionary extensionDictionary =
                    tx.GetObject(blockTableRecord.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;

                    using (Xrecord xRecord = new Xrecord())
                {
                    extensionDictionary.UpgradeOpen();
                    using (ResultBuffer value = new ResultBuffer())
                    {
                        value.Add(new TypedValue((int)DxfCode.Text, outValue));
                        xRecord.Data = value;
                        // SetAt under a key that already exists replaces the earlier Xrecord, so
                        // only the latest serialization is kept.
                        extensionDictionary.SetAt(key, xRecord);
                        tx.AddNewlyCreatedDBObject(xRecord, true);
                    }
                }

                // Save Table<->Curves relations to dictionary
                var tablesKey = "BT_ROOM_TABLE_DICTIONARY";
                DBDictionary extensionTablesDictionary =
                    tx.GetObject(blockTableRecord.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;

                using (Xrecord xRecord = new Xrecord())
                {
                    extensionTablesDictionary.UpgradeOpen();
                    using (ResultBuffer value = new ResultBuffer())
                    {
                        value.Add(new TypedValue((int)DxfCode.Text, tableOutValue));
                        xRecord.Data = value;
                        extensionTablesDictionary.SetAt(tablesKey, xRecord);
                        tx.AddNewlyCreatedDBObject(xRecord, true);
                    }
                }
            }
        }

        /// <summary>
        /// Drops entries from both maps whose objects fail to open in tx. Keys are removed only
        /// after each loop, because a Dictionary can't be changed while it is being enumerated.
        /// </summary>
        private static void CleanupDictionary(Document doc, Transaction tx)
        {
            List<IntPtr> unusedKeys = new List<IntPtr>();
            foreach (var pair in mCurveIdToTextRefId)
            {

                try
                {
                    getHandleForObject(doc, tx, pair.Key);
                    getHandleForObject(doc, tx, pair.Value);
                }
                catch (Exception)
                {
                    unusedKeys.Add(pair.Key);
                }

            }
            foreach (var key in unusedKeys)
            {
                mCurveIdToTextRefId.Remove(key);
            }

            List<ObjectId> unusedKeysForTable = new List<ObjectId>();
            foreach (var pair in mTables)
            {
                try
                {
                    getHandleForObject(doc, tx, pair.Key.OldIdPtr);
                    foreach (var obj in pair.Value.objIds)
                    {
                        getHandleForObject(doc, tx, obj.OldIdPtr);
                    }
                }
                catch (Exception)
                {
                    // A single failing reference drops the whole table entry, so that table is no
                    // longer refilled or saved.
                    unusedKeysForTable.Add(pair.Key);
                }
            }
            foreach (var key in unusedKeysForTable)
            {
                mTables.Remove(key);
            }
        }

        /// <summary>
        /// Any exception from opening the id is left to the caller, which treats it as a stale
        /// entry.
        /// </summary>
        private static long getHandleForObject(Document doc, Transaction tx, IntPtr value)
        {
            return tx.GetObject(new ObjectId(value), OpenMode.ForRead).Handle.Value;

        }

        private ObjectId GetRoomTagBlockId(string blockName,
            BlockTable bt,
            Transaction tx,
            ObjectId layerId,
            ObjectId textStyleId)
        {
            Settings settings = Settings.Default;
            // A blockName of "TAG" with Scale 50, for example, gives "TAG_50", so each scale has
            // its own definition.
            blockName = string.Format("{0}_{1}", blockName, settings.Scale);
            ObjectId blockTableRecordId = ObjectId.Null;
            if (bt.Has(blockName))
            {
                blockTableRecordId = bt[blockName];
            }
            else
            {
                using (BlockTableRecord roomTagBtr = new BlockTableRecord())
                {
                    roomTagBtr.Name = blockName;
                    // The block table is upgraded for write only when a definition has to be
                    // added.
                    bt.UpgradeOpen();
                    blockTableRecordId = bt.Add(roomTagBtr);
                    tx.AddNewlyCreatedDBObject(roomTagBtr, true);

                    // - CISLO_MISTNOSTI
                    BlockAttribute roomNumber = new BlockAttribute();
                    roomNumber.Text = "000";
                    roomNumber.Tag = "CISLO_MISTNOSTI";
                    roomNumber.Prompt = LocalizationManager.GetString("RoomNumber");
                    // With Scale 100: the number has height 400 at y 0, the name height 300 at y
                    // -600 and the area height 200 at y -1050, stacking the visible rows downward.
                    roomNumber.TextHeight = settings.Scale * 4;
                    roomNumber.WidthFactor = settings.WidthFactor;


                    blockManager.CreateAttribute(roomTagBtr, new Point3d(0, 0, 0), roomNumber, layerId, textStyleId);

                    // - NAZEV_MISTNOSTI – řádek pod číslem místnosti
                    BlockAttribute roomName = new BlockAttribute();
                    roomName.Text = LocalizationManager.GetString("Room");
                    roomName.Tag = "NAZEV_MISTNOSTI";
                    roomName.Prompt = LocalizationManager.GetString("RoomName");
                    roomName.TextHeight = settings.Scale * 3;
                    roomName.WidthFactor = settings.WidthFactor;
                    // RName and RArea decide visibility only when the definition is first created.
                    roomName.IsHidden = !settings.RName;

                    blockManager.CreateAttribute(roomTagBtr, new Point3d(0, -settings.Scale * 6, 0), roomName, layerId, textStyleId);

                    // - PLOCHA_MISTNOSTI – plocha křivky s textem x,xx m2 ; řádek pod NAZEV_MISTNOSTI
                    BlockAttribute roomArea = new BlockAttribute();
                    roomArea.Text = "";
                    roomArea.Tag = "PLOCHA_MISTNOSTI";
                    roomArea.Prompt = LocalizationManager.GetString("RoomArea");
                    roomArea.TextHeight = settings.Scale * 2;
                    roomArea.WidthFactor = settings.WidthFactor;
                    roomArea.IsHidden = !settings.RArea;

                    blockManager.CreateAttribute(roomTagBtr, new Point3d(0, settings.Scale * -10.5, 0), roomArea, layerId, textStyleId);

                    List<BlockAttribute> attributes = new List<BlockAttribute>();
                    // These hidden attributes hold the curve handle and the texts that the
                    // optional table columns show; ID_KRIVKY is also marked AbsolutelyHidden.
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "ID_KRIVKY", Prompt = LocalizationManager.GetString("CurveId"), TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true, AbsolutelyHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "PODLAHA", Prompt = LocalizationManager.GetString("Floor"), TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "STENY", Prompt = LocalizationManager.GetString("walls"), TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "STROP", Prompt = LocalizationManager.GetString("Ceiling"), TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "POZNAMKA", Prompt = LocalizationManager.GetString("note"), TextHeight = settings.Scale, WidthFactor = 1, IsHidden = true });

                    // With Scale 100 the five hidden attributes sit at y -1300, -1450, -1600,
                    // -1750 and -1900.
                    var y = -settings.Scale * 13;
                    foreach (var attr in attributes)
                    {
                        blockManager.CreateAttribute(roomTagBtr, new Point3d(0, y, 0), attr, layerId, textStyleId);
                        y -= settings.Scale * 1.5;
                    }
                }
            }

            return blockTableRecordId;
        }

        private Field GetAreaField(Polyline polyline)
        {
            var id = polyline.Id.OldIdPtr;
            Field field = new Field(string.Format("%<\\AcObjProp.16.2 Object(%<\\_ObjId {0}>%).Area \\f \"%lu2%pr2%ps[, m²]%ds44%ct8[1e-006]\">%", id));
            field.Evaluate();
            return field;
        }

        /// <summary>
        /// Get unique room number
        /// </summary>
        /// <param name="block"></param>
        /// <param name="tx"></param>
        /// <returns></returns>
        private int GetRoomNumber(string level, BlockTableRecord block, Transaction tx)
        {
            // Collects the two-digit suffixes already used on this level and returns the smallest
            // free number in 1 to 99, or 0 when all 99 are taken, since FirstOrDefault on an empty
            // sequence gives 0.
            HashSet<int> usedRoomNumbers = new HashSet<int>();
            foreach (var id in block.GetBlockReferenceIds(true, true))
            {
                using (BlockReference br = tx.GetObject(id, OpenMode.ForRead) as BlockReference)
                {
                    foreach (ObjectId refid in br.AttributeCollection)
                    {
                        using (AttributeReference refObj = tx.GetObject(refid, OpenMode.ForRead) as AttributeReference)
                        {
                            if (string.Equals(refObj.Tag, "CISLO_MISTNOSTI"))
                            {
                                // Level "2" matches "2.05" but not "12.05"; only the last two
                                // digits are taken, so "2.105" counts as 5.
                                if (refObj.TextString.StartsWith(level + "."))
                                {
                                    var m = Regex.Match(refObj.TextString, @"\d{2}$");
                                    if (m.Success)
                                        usedRoomNumbers.Add(Convert.ToInt16(m.Groups[0].Value));
                                }
                                // Only the first number attribute of each reference is examined.
                                break;
                            }
                        }
                    }
                }
            }

            var usedRoomNumbersList = usedRoomNumbers.ToList();
            var rng = Enumerable.Range(1, 99);

            var missingNumbers = rng.Except(usedRoomNumbersList);

            // For example, used numbers {1, 2, 4} give 3.
            return missingNumbers.OrderBy(x => x).FirstOrDefault();
        }

        /// <summary>
        /// Asks for a level, collects tag references whose number starts with it and a dot, sorts them and
        /// lets the user place a schedule table.
        /// </summary>
        public void CreateRoomTable(string roomBlockName)
        {
            Settings settings = Settings.Default;
            StyleManager styleManager = new StyleManager();
            LayerManager layerManager = new LayerManager();
            Document doc = ZwSoft.ZwCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;


            // Promt num of level
            PromptStringOptions promptOptLevelNr = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptLevelNumber"));
            promptOptLevelNr.UseDefaultValue = true;
            promptOptLevelNr.DefaultValue = App.roomLevel;
            PromptResult levelNrResult = doc.Editor.GetString(promptOptLevelNr);
            if (levelNrResult.Status != PromptStatus.OK)
            {
                return;
            }

            var level = levelNrResult.StringResult;

            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                var fullRoomTagBlockName = string.Format("{0}_{1}", roomBlockName, settings.Scale);
                BlockTable bt = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt.Has(fullRoomTagBlockName))
                {
                    ObjectIdCollection roomTagReferences = (tx.GetObject(bt[fullRoomTagBlockName], OpenMode.ForRead) as BlockTableRecord).GetBlockReferenceIds(true, false);


                    // A definition with no references counts as no tags: a message is shown and
                    // the transaction aborted.
                    if (roomTagReferences == null || roomTagReferences.Count == 0)
                    {
                        doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("RoomLabelNotFound"));
                        tx.Abort();
                        return;
                    }

                    Dictionary<ObjectId, string> unsortedFilteredRefs = new Dictionary<ObjectId, string>();
                    foreach (ObjectId id in roomTagReferences)
                    {
                        using (BlockReference br = tx.GetObject(id, OpenMode.ForRead) as BlockReference)
                        {
                            if (br.AttributeCollection.Count > 0)
                            {
                                foreach (ObjectId attrLabelId in br.AttributeCollection)
                                {
                                    using (AttributeReference refObj = tx.GetObject(attrLabelId, OpenMode.ForRead) as AttributeReference)
                                    {
                                        // The first CISLO_MISTNOSTI attribute starting with the
                                        // level and a dot is kept, keyed by its reference id.
                                        if (string.Equals(refObj.Tag, "CISLO_MISTNOSTI") && refObj.TextString.StartsWith(level + "."))
                                        {
                                            unsortedFilteredRefs.Add(id, refObj.TextString);
                                            break;
                                        }

                                    }
                                }
                            }
                        }
                    }

                    // Ordered by the number text; with two-digit suffixes, "2.03" comes before
                    // "2.10".
                    List<ObjectId> sortedFilteredRefs = unsortedFilteredRefs.OrderBy(x => x.Value).Select(v => v.Key).ToList();

                    // Tags exist but none on this level: the message includes the level and the
                    // transaction is aborted.
                    if(sortedFilteredRefs.Count == 0)
                    {
                        doc.Editor.WriteMessage(string.Format("\n" + LocalizationManager.GetString("RoomLabelLevelNotFound"), level));
                        tx.Abort();
                        return;
                    }

                    // Promt point of room table
                    PromptPointResult pr = doc.Editor.GetPoint("\n" + LocalizationManager.GetString("PromptRoomTablePoint") + ": ");
                    // If the point prompt is cancelled nothing is built, and the transaction still
                    // commits with no changes.
                    if (pr.Status == PromptStatus.OK)
                    {
                        CreateRoomTableAtPoint(settings, styleManager, layerManager, doc, tx, bt, sortedFilteredRefs, pr);
                    }
                }
                else
                {
                    doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("RoomLabelNotFound"));
                    tx.Abort();
                    return;
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Builds, styles and fills a new table at the picked point and adds it to model space,
        /// then records it in mTables and saves the maps so that later curve edits refill it.
        /// </summary>
        private static void CreateRoomTableAtPoint(Settings settings, StyleManager styleManager, LayerManager layerManager, Document doc, Transaction tx, BlockTable bt, List<ObjectId> sortedFilteredRefs, PromptPointResult pr)
        {
            // With Scale 100, the text height is 300 and the base row height is 600.
            double titleFontSize = settings.Scale * 3;
            double headerFontSize = settings.Scale * 6;

            // Create room table
            using (ZwSoft.ZwCAD.DatabaseServices.Table tb = new ZwSoft.ZwCAD.DatabaseServices.Table())
            {
                List<TableColumn> columns = GetTableColumns();

                try
                {
                    var textStyleBlockId = styleManager.CreateTextStyle(doc,
                        string.Format("BT_{0}", titleFontSize),
                       titleFontSize,
                       settings.Font,
                       false,
                       false,
                       settings.WidthFactor, 0);

                    var layerId = layerManager.CreateLayer(doc, "BT_" + LocalizationManager.GetString("RoomTableLayer"), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015, false, false);

                    tb.TableStyle = styleManager.CreateTableStyle(doc, "BT_" + LocalizationManager.GetString("RoomTableStyle"));

                    tb.LayerId = layerId;
                    tb.Position = pr.Value;

                    var rc = 0;



                    // Three fixed columns (number, name, area) plus one per enabled optional
                    // column, each initially 10 times Scale wide.
                    tb.InsertColumns(0, settings.Scale * 10, columns.Count + 3);

                    // A new table with no rows gets one row for the header.
                    if (tb.Rows.Count <= 0)
                    {
                        tb.InsertRows(0, headerFontSize, 1);

                    }


                    // Setup table column width
                    tb.Columns[0].Width = settings.Scale * 11;
                    tb.Columns[1].Width = settings.Scale * 11;
                    tb.Columns[2].Width = settings.Scale * 15;

                    foreach (var col in columns)
                    {
                        // Optional columns use the indices assigned by GetTableColumns, which
                        // start at 3.
                        tb.Columns[col.Index].Width = settings.Scale * 30;
                    }



                    // Setup header
                    rc = 0;
                    tb.Rows[rc].Height = headerFontSize + settings.Scale * 2;

                    // First three columns
                    tb.Cells[rc, 0].TextString = LocalizationManager.GetString("STR_NUMBER_SHORT");
                    tb.Cells[rc, 1].TextString = LocalizationManager.GetString("name");
                    var areaTxt = LocalizationManager.GetString("AREA") + "\n\r" + "[m²]";
                    tb.Cells[rc, 2].TextString = areaTxt;
                    foreach (var col in columns)
                    {
                        tb.Cells[rc, col.Index].TextString = col.Header;
                    }

                    tb.Rows[rc].TextHeight = titleFontSize;
                    // With Scale 100, the header row ends up 900 high.
                    tb.Rows[rc].Height = headerFontSize + settings.Scale * 3;
                    tb.Rows[rc].IsMergeAllEnabled = false;
                    tb.Rows[rc].Alignment = CellAlignment.MiddleCenter;
                    tb.Cells[rc, 1].Alignment = CellAlignment.MiddleLeft;

                    // Rooms fill the rows from row 1 on, followed by a total row.
                    FillRoomTableData(doc, tx, sortedFilteredRefs, tb, columns);

                    // Fix text style
                    for (var row = 0; row < tb.Rows.Count; row++)
                    {
                        for (var col = 0; col < tb.Columns.Count; col++)
                        {
                            // Applies the text style to every cell, including the header and total
                            // rows.
                            tb.Cells[row, col].TextStyleId = textStyleBlockId;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Setup errors are only reported; the table is still appended below.
                    doc.Editor.WriteMessage(e.Message + "\n");
                }


                BlockTableRecord btr = tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                btr.AppendEntity(tb);

                // The table must be in the database before tb.Id and its handle exist, and mTables
                // and UpdateExtensionDictionary need both.
                tx.AddNewlyCreatedDBObject(tb, true);

                tb.UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.ForceFullSourceUpdate);
                tb.GenerateLayout();
                tb.UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.ForceFullSourceUpdate);

                var newTableData = new TableData();
                newTableData.objIds = sortedFilteredRefs;

                mTables.Add(tb.Id, newTableData);

                UpdateExtensionDictionary(doc, tx);


            }
        }

        /// <summary>
        /// Assigns consecutive indices from 3 only to the columns enabled in settings; with RFloor
        /// and RNote on, for example, Floor gets 3 and the note gets 4. The list is built fresh on
        /// each call, so refills follow the current settings.
        /// </summary>
        private static List<TableColumn> GetTableColumns()
        {
            int c = 2;
            List<TableColumn> tableColumns = new List<TableColumn>();
            Settings settings = Settings.Default;
            if (settings.RFloor == true)
            {
                c++;
                tableColumns.Add(new TableColumn() { Index = c, Header = LocalizationManager.GetString("Floor"), AttrName = "PODLAHA" });
            }
            if (settings.RWall == true)
            {
                c++;
                tableColumns.Add(new TableColumn() { Index = c, Header = LocalizationManager.GetString("walls"), AttrName = "STENY" });
            }
            if (settings.RCeiling == true)
            {
                c++;
                tableColumns.Add(new TableColumn() { Index = c, Header = LocalizationManager.GetString("Ceiling"), AttrName = "STROP" });
            }
            if (settings.RNote == true)
            {
                c++;
                tableColumns.Add(new TableColumn() { Index = c, Header = LocalizationManager.GetString("NoteShort"), AttrName = "POZNAMKA" });
            }

            return tableColumns;
        }

        /// <summary>
        /// Writes one row per tag from row 1 and then a total row. It serves a new table and,
        /// through ObjectModified, existing ones, so it overwrites rows in place and trims surplus
        /// rows.
        /// </summary>
        private static void FillRoomTableData(Document doc, Transaction tx, List<ObjectId> sortedFilteredRefs, ZwSoft.ZwCAD.DatabaseServices.Table tb, List<TableColumn> columns)
        {
            Settings settings = Settings.Default;
            var fontSize = settings.Scale * 3;
            var hFontSize = settings.Scale * 6;

            double sum = 0;
            int c = 1;
            foreach (var blkRefId in sortedFilteredRefs)
            {
                // Erased references are skipped and get no row.
                if (blkRefId.IsErased)
                {
                    continue;
                }
                BlockReference refr = tx.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;

                // Get all attributes
                Dictionary<string, ObjectId> attrs = new Dictionary<string, ObjectId>();
                foreach (ObjectId attrLabelId in refr.AttributeCollection)
                {
                    AttributeReference refObj = tx.GetObject(attrLabelId, OpenMode.ForRead) as AttributeReference;

                    attrs.Add(refObj.Tag, refObj.Id);
                }

                // A row is added only when it is missing, so refilling an existing table
                // overwrites its rows.
                if (tb.Rows.Count <= c)
                {
                    tb.InsertRows(c, hFontSize, 1);
                }
                // The number and name cells are fields on the attribute objects and the area cell
                // is a field on the curve's Area, so they follow later edits to those objects.
                try
                {
                    // Attr id link
                    AttributeReference curveIdRef = (tx.GetObject(attrs["ID_KRIVKY"], OpenMode.ForRead) as AttributeReference);

                    var curveHandleValue = curveIdRef.TextString;
                    // ID_KRIVKY holds the curve handle in decimal, as written by InsertRoomTag.
                    Handle h = new Handle(Convert.ToInt64(curveHandleValue));
                    ObjectId curveHandle = doc.Database.GetObjectId(false, h, 0);
                    Polyline curve = tx.GetObject(curveHandle, OpenMode.ForRead) as Polyline;

                    // Calc area
                    sum += curve.Area;

                    //Set column 1
                    tb.Cells[c, 0].TextString = string.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attrs["CISLO_MISTNOSTI"].OldIdPtr);

                    // Set column 2
                    tb.Cells[c, 1].TextString = string.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attrs["NAZEV_MISTNOSTI"].OldIdPtr);

                    // Set column 3
                    tb.Cells[c, 2].TextString = string.Format("%<\\AcObjProp.16.2 Object(%<\\_ObjId {0}>%).Area \\f \"%lu2%pr2%ct8[1e-006]\">%", curveHandle.OldIdPtr);

                    // Each optional column shows the attribute named by its AttrName; a tag
                    // without that attribute throws, and its row is skipped.
                    foreach (var col in columns)
                    {
                        tb.Cells[c, col.Index].TextString = string.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attrs[col.AttrName].OldIdPtr);
                    }

                    tb.Rows[c].TextHeight = fontSize;
                    tb.Rows[c].Height = hFontSize;
                    tb.Rows[c].Alignment = CellAlignment.MiddleCenter;
                    tb.Cells[c, 1].Alignment = CellAlignment.MiddleLeft;

                    // c advances only after a complete row, so a tag that fails leaves its row to
                    // be overwritten by the next tag.
                    c++;
                }
                catch (Exception)
                {
                }
            }

            // For example, after 3 rooms c is 4: a 6-row table from an earlier fill loses rows 4
            // and 5 and row 4 is added again for the total, while a table of exactly 5 rows keeps
            // row 4.
            if (tb.Rows.Count > c + 1)
            {
                tb.DeleteRows(c, tb.Rows.Count - c);
            }
            if (tb.Rows.Count <= c)
            {
                tb.InsertRows(c, hFontSize, 1);
            }

            // Areas of 12,500,000 and 8,000,000, for example, give "20.50"; the total is plain
            // text, unlike the field cells.
            tb.Cells[c, 2].TextString = (sum / 1000000).ToString("N2");
            tb.Rows[c].TextHeight = fontSize;
            tb.Rows[c].Height = hFontSize;
            tb.Rows[c].Alignment = CellAlignment.MiddleCenter;


            tb.Cells[c, 1].TextString = LocalizationManager.GetString("TOTAL");
            tb.Cells[c, 1].Alignment = CellAlignment.MiddleLeft;
        }

        #endregion

        #region Relationship dictionaries

        /// <summary>
        /// Dictionary to relation curveid -> room text
        /// </summary>
        private static Dictionary<IntPtr, IntPtr> mCurveIdToTextRefId = new Dictionary<IntPtr, IntPtr>();

        /// <summary>
        /// Dictionary to relation tableId -> curveIDs
        /// </summary>
        private static Dictionary<ObjectId, TableData> mTables = new Dictionary<ObjectId, TableData>();

        /// <summary>
        /// Holds the ordered tag reference ids that FillRoomTableData turns into rows.
        /// </summary>
        public class TableData
        {
            public List<ObjectId> objIds;
        }


        #endregion
    }
}
