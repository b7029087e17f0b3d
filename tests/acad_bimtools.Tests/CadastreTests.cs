/*
 * Checks the cadastre map command from end to end. Each test either starts a host session through
 * HostSession with typed lines or calls MapGenerator and VfkParser directly, feeding SVG or VFK
 * text written to temp files. Results are read back from the printed LIST output and from the
 * entities in model space. SVG coordinates become drawing coordinates as (value - origin) x units.
 * For a VFK file, the two answers after the file name set units and centring, as the units and
 * origin parameters of VfkParser.CreateSvg do. Tests run one at a time because the host, its
 * documents and Console are shared.
 */
using System;
using System.IO;
using System.Linq;
using acad_bimtools.Cadastre;
using acad_bimtools.Common;
using Xunit;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.DatabaseServices;

namespace acad_bimtools.Tests
{
    public class CadastreTests
    {
        /// <summary>
        /// With units 1000 and origin 100 200, the first subpath's 110 200 lands at (10 x 1000, 0)
        /// = (10000,0). The same closed subpath is written twice, yet the test expects only two
        /// polylines, so a repeated subpath must be drawn once. The ids on the path and texts are
        /// what later appear as parcel entries; the line and the uses carry none.
        /// </summary>
        private const string Map = @"<?xml version=""1.0""?>
<svg xmlns=""http://www.w3.org/2000/svg"" units=""1000"" origin=""100 200"">
  <g layer=""BT_hranice_parcel"" color=""255,0,0"" lineweight=""25"">
    <path id=""P1"" style=""stroke:#00ff00"" d=""M 100 200 L 110 200 L 110 210 Z M 100 200 L 110 200 L 110 210 Z M 120 200 L 130 200""/>
  </g>
  <g layer=""BT_text_parcel"" color=""0,0,255"" textstyle=""Parcel"" font-size=""2"">
    <text id=""P1"" x=""105"" y=""205"" font-size=""1.5"" text-anchor=""middle"" dominant-baseline=""middle"">123/4</text>
    <text id=""P2"" x=""125"" y=""202"" font-size=""1.5"" text-anchor=""end"" dominant-baseline=""hanging"" transform=""rotate(90)"">125</text>
  </g>
  <g layer=""BT_znacky"" color=""0,128,0"">
    <symbol id=""Tree""><desc>A tree</desc><circle cx=""0"" cy=""0"" r=""0.5""/><line x1=""0"" y1=""-0.5"" x2=""0"" y2=""0.5""/></symbol>
    <use href=""#Tree"" x=""101"" y=""201""/>
    <use href=""#Tree"" x=""102"" y=""202"" transform=""rotate(45)""/>
    <use href=""#Bush"" x=""103"" y=""203""/>
    <line x1=""100"" y1=""200"" x2=""140"" y2=""200""/>
  </g>
  <g layer=""BT_ortofoto"" color=""128,128,128"" transform=""translate(100 200) scale(0.5)"">
    <image href=""{0}"" x=""0"" y=""0""/>
  </g>
</svg>";

        /// <summary>
        /// Point 1, Y 700000 and X 1100000, is drawn at (-700000,-1100000) without centring, so
        /// both are negated into x and y. With centring the origin is the negated centre of the
        /// points' extent, (-700020,-1100005), and with units 1000 point 1 lands at ((-700000 +
        /// 700020) x 1000, (-1100000 + 1100005) x 1000) = (20000,5000). Boundary 503's rows list
        /// order 2 first, yet its vertices run point 3 then point 5, so the order column decides
        /// the vertex order, not the row order.
        /// </summary>
        private const string Vfk = @"&HVERZE;""5.1""
&BPAR;ID N30;STAV_DAT N2;KMENOVE_CISLO_PAR N5;PODDELENI_CISLA_PAR N3
&DPAR;1001;0;123;4
&DPAR;1002;0;125;
&BSOBR;ID N30;CISLO_BODU N12;SOURADNICE_Y N10.2;SOURADNICE_X N11.2
&DSOBR;1;11;700000.00;1100000.00
&DSOBR;2;12;700020.00;1100000.00
&DSOBR;3;13;700020.00;1100010.00
&DSOBR;4;14;700000.00;1100010.00
&DSOBR;5;15;700040.00;1100000.00
&BHP;ID N30;PAR_ID_1 N30;PAR_ID_2 N30
&DHP;501;1001;
&DHP;502;1001;1002
&DHP;503;1002;
&BSBP;BP_ID N30;PORADOVE_CISLO_BODU N38;HP_ID N30;PARAMETRY_SPOJENI T100
&DSBP;1;1;501;""a;b""
&DSBP;2;2;501;""""
&DSBP;3;3;501;""""
&DSBP;4;4;501;""""
&DSBP;1;5;501;""""
&DSBP;2;1;502;""""
&DSBP;3;2;502;""""
&DSBP;5;2;503;""""
&DSBP;3;1;503;""""
&K
";

        /// <summary>
        /// Each call writes to a file named by a new Guid, so an earlier call's file is never
        /// reused; the typed lines run BT_CADASTRE on it, then LIST, and the host returns when they
        /// run out.
        /// </summary>
        private static string DrawSvg(string svg)
        {
            return HostSession.Start("BT_CADASTRE", HostSession.TempFile(Guid.NewGuid() + ".svg", svg), "LIST");
        }

        private static string WritePng()
        {
            // Every call reuses the same ortho.png, which is why assertions match only the end of
            // its path.
            var png = HostSession.TempFile("ortho.png", "");
            File.WriteAllBytes(png, new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 40, 0, 0, 0, 20 });
            return png;
        }

        [Fact]
        public void SvgMapIsDrawnThroughCommand()
        {
            var output = DrawSvg(Map.Replace("{0}", WritePng()));

            Assert.Contains("Layer \"BT_hranice_parcel\" color 255,0,0 lineweight 25", output);
            Assert.Contains("Layer \"BT_text_parcel\" color 0,0,255", output);
            // Height 2000 is the group's font-size 2 x units 1000, and units 1000 add the _mm
            // suffix; the DrawingRules test expects _m for units 1 and no suffix for units 500.
            Assert.Contains("Text style \"Parcel_mm\" height 2000", output);
            // Area 50000000 is half of 10000 x 10000, the closed triangle; the path's own stroke
            // #00ff00 wins over the layer colour 255,0,0.
            Assert.Contains("Polyline layer \"BT_hranice_parcel\" closed, color 0,255,0, area 50000000, vertices (0,0) (10000,0) (10000,10000)", output);
            Assert.Contains("Polyline layer \"BT_hranice_parcel\" open, color 0,255,0, area 0, vertices (20000,0) (30000,0)", output);
            Assert.Equal(2, HostSession.ModelSpace<Polyline>().Length);
            // Position (105 - 100, 205 - 200) x 1000 = (5000,5000); middle anchor with middle
            // baseline gives MiddleCenter, and the height is the text's own font-size 1.5 x 1000.
            Assert.Contains("\"123/4\" at (5000,5000,0), height 1500, justify MiddleCenter, rotation 0, style \"Parcel_mm\"", output);
            // rotate(90) becomes 1.570796 radians and end anchor with hanging baseline gives
            // TopRight, while the position (25000,2000) comes from x and y alone.
            Assert.Contains("\"125\" at (25000,2000,0), height 1500, justify TopRight, rotation 1.570796", output);
            Assert.Contains("Block \"Tree\" (A tree)", output);
            Assert.Contains("Circle layer \"BT_znacky\" center (0,0,0), radius 0.5", output);
            // Uses are scaled by the units in x and y but keep 1 in z; rotate(45) on the second
            // one gives 0.785398 radians.
            Assert.Contains("\"Tree\" at (1000,1000,0), scale (1000,1000,1), rotation 0", output);
            Assert.Contains("\"Tree\" at (2000,2000,0), scale (1000,1000,1), rotation 0.785398", output);
            Assert.Contains("Line layer \"BT_znacky\" from (0,0,0) to (40000,0,0)", output);
            // The group's translate(100 200) cancels the map origin, so the image starts at
            // (0,0,0); scale 0.5 x units 1000 turns 40 x 20 pixels into u 20000 and v 10000.
            Assert.Contains("ortho.png\" 40 x 20 px, origin (0,0,0), u (20000,0,0), v (0,10000,0)", output);
            // Four parcel entries: the two polylines from path P1 plus the texts P1 and P2.
            Assert.Equal(4, output.Split("extension dictionary parcel = \"P").Length - 1);
            // An undefined symbol is reported by name, and the command still ends with
            // MsgCadastreDone.
            Assert.Contains("MissingSymbol:Bush", output);
            Assert.Contains(LocalizationManager.GetString("MsgCadastreDone"), output);
        }

        [Fact]
        public void GenerateDrawsIntoItsTargetWithoutAProgressForm()
        {
            // Start with no lines feeds a single empty line, so the host only opens its drawing,
            // which becomes the target, and returns.
            HostSession.Start();
            var target = HostSession.Document;
            Application.DocumentManager.Add("Drawing2.dwg");

            new MapGenerator(new ExtractedFileArg { DownloadFile = HostSession.TempFile("target.svg", Map.Replace("{0}", WritePng())) }).Generate(target);

            // Generate must draw into the document it is given, so the active Drawing2 stays
            // empty.
            Assert.Empty(HostSession.ModelSpace<Entity>());
            Assert.Single(HostSession.ModelSpace<RasterImage>(target));
            Assert.Equal(2, HostSession.ModelSpace<Polyline>(target).Length);
        }

        [Fact]
        public void UnreadableFileDrawsNothing()
        {
            // A readable XML file whose root is not svg and then a path that does not exist are
            // both given to the command.
            var notSvg = HostSession.TempFile("plain.xml", "<map><g/></map>");

            var output = HostSession.Start("BT_CADASTRE", notSvg, "BT_CADASTRE", notSvg + ".missing");

            Assert.Empty(HostSession.ModelSpace<Entity>());
            // Every non-empty line must begin with one of the two prompts, so the command may
            // print no message at all for either file.
            Assert.All(output.Split('\n', StringSplitOptions.RemoveEmptyEntries), line => Assert.Matches("^(Command|SVG or VFK file): ", line));
        }

        [Fact]
        public void GetExtensionDictReturnsParcelIdOrNull()
        {
            // Map is drawn with its {0} href left unfilled; only the boundary and the line are
            // used.
            DrawSvg(Map);
            var generator = new MapGenerator(new ExtractedFileArg());
            var boundary = HostSession.ModelSpace<Polyline>()[0];
            var line = HostSession.ModelSpace<Line>()[0];

            // The boundary carries the path id P1 under the key parcel, while the line has none
            // and the lookup must give null.
            Assert.Equal("P1", generator.GetExtensionDict(HostSession.Document, "parcel", boundary.Id, DxfCode.Text));
            Assert.Null(generator.GetExtensionDict(HostSession.Document, "parcel", line.Id, DxfCode.Text));
        }

        [Fact]
        public void DrawingRulesFollowTheSvg()
        {
            var output = DrawSvg(@"<svg xmlns=""http://www.w3.org/2000/svg"" units=""1"">
  <g layer=""A"" color=""1,2,3"" textstyle=""S"" font-size=""2"">
    <path style=""stroke:#ff8000;stroke-width:1"" d=""M 0 0 L 1 0""/>
    <text x=""0"" y=""0"" text-anchor=""end"" dominant-baseline=""auto"">base left</text>
  </g>
  <g layer=""A"" color=""9,9,9"" textstyle=""S"" font-size=""5"">
    <path style=""stroke-width:1;stroke:#00ff00"" d=""M 0 0 L 2 0""/>
    <path style=""fill:none"" d=""M 0 0 L 3 0""/>
  </g>
  <g layer=""Outer"" color=""4,4,4""><g><line x1=""0"" y1=""0"" x2=""1"" y2=""1""/></g><g layer=""Inner"" color=""5,5,5"" textstyle=""T"" font-size=""1""><text x=""0"" y=""0"">inner</text></g></g>
</svg>");

            // Layer A is named by two groups and keeps the first group's colour; the second
            // group's 9,9,9 must appear nowhere.
            Assert.Contains("Layer \"A\" color 1,2,3", output);
            Assert.DoesNotContain("9,9,9", output);
            // With units 1 the style gains _m and keeps font-size 2 as its height.
            Assert.Contains("Text style \"S_m\" height 2 ", output);
            // A stroke in style sets the colour whether it comes before or after stroke-width, and
            // a style without stroke leaves the polyline ByLayer.
            Assert.Contains("open, color 255,128,0, area 0, vertices (0,0) (1,0)", output);
            Assert.Contains("open, color 0,255,0, area 0, vertices (0,0) (2,0)", output);
            Assert.Contains("open, color ByLayer, area 0, vertices (0,0) (3,0)", output);
            // A text without its own font-size gets height 0, and end anchor with auto baseline
            // still gives BaseLeft.
            Assert.Contains("\"base left\" at (0,0,0), height 0, justify BaseLeft", output);
            // A nested group without a layer draws on Outer; a nested group with its own layer and
            // text style uses those instead.
            Assert.Contains("Line layer \"Outer\"", output);
            Assert.Contains("DBText layer \"Inner\" \"inner\" at (0,0,0), height 0, justify BaseLeft, rotation 0, style \"T_m\"", output);
            var unscaled = DrawSvg(@"<svg xmlns=""http://www.w3.org/2000/svg"" units=""1"" origin=""0 0"">
  <g layer=""Ortho"" color=""255,255,255"" transform=""translate(100 200)"">
    <image href=""" + WritePng() + @""" x=""0"" y=""0""/><line x1=""0"" y1=""0"" x2=""1"" y2=""0""/><line x1=""0"" y1=""0"" x2=""0"" y2=""1""/>
  </g>
  <g transform=""scale(1 0.5)""><image href=""" + WritePng() + @""" x=""10"" y=""10""/></g>
</svg>");
            // With units 1 and origin 0 0, translate(100 200) becomes the image origin and the 40
            // x 20 pixels become u and v unchanged.
            Assert.Contains("ortho.png\" 40 x 20 px, origin (100,200,0), u (40,0,0), v (0,20,0)", unscaled);
            // scale(1 0.5) halves y, so the image at (10,10) starts at (10,5) and v shrinks to 10.
            Assert.Contains("ortho.png\" 40 x 20 px, origin (10,5,0), u (40,0,0), v (0,10,0)", unscaled);
            Assert.Contains(string.Format(LocalizationManager.GetString("GenProgress"), 2, 2), unscaled);
            // Units 500 give neither suffix and a height of 2 x 500 = 1000.
            Assert.Contains("Text style \"S\" height 1000 ", DrawSvg(@"<svg xmlns=""http://www.w3.org/2000/svg"" units=""500""><g textstyle=""S"" font-size=""2""/></svg>"));
        }

        [Fact]
        public void VfkMapIsDrawnThroughCommand()
        {
            var vfk = HostSession.TempFile("parcels.vfk", Vfk);

            // The first run answers units 1000 and centring; the second leaves both answers empty,
            // which draws at units 1 with no shift.
            var centred = HostSession.Start("BT_CADASTRE", vfk, "1000", "y", "LIST");
            var plain = HostSession.Start("BT_CADASTRE", vfk, "", "", "LIST");

            // Boundary 501 runs through points 1, 2, 3, 4 and back to 1. It is listed open
            // although it ends on its start, and its area is 20000 x 10000.
            Assert.Contains("Polyline layer \"BT_hranice_parcel\" open, color ByLayer, area 200000000, vertices (20000,5000) (0,5000) (0,-5000) (20000,-5000) (20000,5000)", centred);
            Assert.Contains("vertices (0,-5000) (-20000,5000)", centred);
            // A parcel text sits at the centre of its points' extent: parcel 1001 spans Y 700000
            // to 700020, giving (-700010 + 700020) x 1000 = 10000. Its label joins the two number
            // columns with a slash, while 1002 has an empty second column and reads just 125.
            Assert.Contains("\"123/4\" at (10000,0,0)", centred);
            Assert.Contains("\"125\" at (-10000,0,0)", centred);
            Assert.Equal(3, centred.Split("parcel = \"1001\"").Length - 1);
            Assert.Equal(2, centred.Split("parcel = \"1002\"").Length - 1);
            Assert.Contains("vertices (-700000,-1100000) (-700020,-1100000) (-700020,-1100010) (-700000,-1100010) (-700000,-1100000)", plain);
            // Without centring, parcel 1002's text sits at the negated centre of Y 700020 to
            // 700040 and X 1100000 to 1100010.
            Assert.Contains("\"125\" at (-700030,-1100005,0)", plain);
            Assert.Contains(LocalizationManager.GetString("MsgCadastreDone"), plain);
        }

        [Fact]
        public void VfkParserReadsItsParameters()
        {
            var vfk = HostSession.TempFile("rules.vfk", Vfk);
            var svg = Path.ChangeExtension(vfk, ".svg");
            var parser = new VfkParser();
            // Each call converts the same VFK file. CreateSvg writes the SVG beside it with the
            // .svg extension, and the second line is read because it holds the root's units and
            // origin.
            Func<string, string, string> convert = (units, origin) =>
            {
                var parameters = new System.Collections.Specialized.NameValueCollection { { "units", units }, { "origin", origin } };
                Assert.True(parser.CreateSvg(new ExtractedFileArg { DownloadFile = vfk, Parameters = parameters }));
                return File.ReadAllLines(svg)[1];
            };

            // A units value that is not a number falls back to 1, and origin true adds no origin
            // attribute, unlike 1 here or y at the command prompt.
            Assert.Contains("units=\"1\">", convert("abc", "true"));
            // Origin 1 centres the map: the origin is the negated centre of the points' extent.
            Assert.Contains("units=\"250\" origin=\"-700020 -1100005\"", convert("250", "1"));
            // With no Parameters at all the file still converts, at units 1 and without an origin.
            Assert.True(parser.CreateSvg(new ExtractedFileArg { DownloadFile = vfk }));
            Assert.Contains("units=\"1\">", File.ReadAllLines(svg)[1]);
            // A file with only the header and end records gives false, as does a missing file.
            Assert.False(parser.CreateSvg(new ExtractedFileArg { DownloadFile = HostSession.TempFile("empty.vfk", "&HVERZE;\"5.1\"\n&K\n") }));
            Assert.False(parser.CreateSvg(new ExtractedFileArg { DownloadFile = vfk + ".missing" }));
        }
    }
}
