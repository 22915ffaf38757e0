/*
 * Turns a label layout into the byte stream a label printer expects. CreatePrinterSettings builds
 * an optional text header: a buffer-clear command, then label size, density, speed, copy count and
 * fixed setup commands. CreatePrinterDataToPrint starts from the caller's bytes and appends one
 * command per enabled field: text lines, multi-line boxes, rectangles, barcodes with optional
 * caption lines, and raw bitmaps. It ends the stream with "E". Millimetre positions are turned
 * into dots by multiplying by the printer's PPM. Font sizes are scaled by PPM * 10 / 28 with
 * integer division. Both entry points report success through a bool return and an out parameter.
 */
using Common;
using ShildConverter;
using System;
using System.Collections.Generic;
using System.Text;

namespace Printers
{
    internal class FileConvertGodex
    {
        /// <summary>
        /// Short form that always asks for the full settings block with one copy. Only isReset
        /// decides whether the buffer-clear line comes first.
        /// </summary>
        public static bool CreatePrinterSettings( ShildClass shild, PrinterInfo_Class printer, bool isReset, out string toPrint)
        {
            return CreatePrinterSettings(shild, printer, out toPrint, isReset, true, 1);
        }
        /// <summary>
        /// Same as the form above but passes the caller's copy count through to the ^P line;
        /// isFullSettings is still forced to true.
        /// </summary>
        public static bool CreatePrinterSettings(ShildClass shild, PrinterInfo_Class printer, bool isReset, out string toPrint, int numCopy)
        {
            return CreatePrinterSettings(shild, printer, out toPrint, isReset, true, numCopy);
        }
        /// <summary>
        /// Builds the header as CRLF-terminated text and always returns true, so callers cannot
        /// detect a failure from the result. With isReset and isFullSettings both false, toPrint
        /// stays an empty string.
        /// </summary>
        public static bool CreatePrinterSettings(ShildClass shild, PrinterInfo_Class printer, out string toPrint, bool isReset, bool isFullSettings, int numCopy)
        {
            toPrint = "";

            // The buffer-clear command must come first so that it runs before any of the size and
            // setup lines that follow it.
            if (isReset) toPrint += "~S,BUFCLR" + "\r\n";
            if (isFullSettings)
            {
                // Label height and gap go into one ^Q line, and width into ^W. The values are
                // written as stored in ShildClass, with no PPM scaling here, unlike the field
                // coordinates in CreatePrinterDataToPrint.
                toPrint += String.Format("^Q{0},{1}\r\n", shild.shildHeight, shild.shildGap);
                toPrint += String.Format("^W{0}\r\n", shild.shildWidth);
                // Density and speed lines are written only for positive values; a zero or negative
                // setting leaves the command out of the header entirely.
                if (printer.Density > 0)
                    toPrint += String.Format("^H{0}\r\n", printer.Density);
                if (printer.Speed > 0)
                    toPrint += String.Format("^S{0}\r\n", printer.Speed);
                // numCopy is written unchecked, so a zero or negative count goes to the printer as
                // given.
                toPrint += String.Format("^P{0}\r\n", numCopy); //Copys
                toPrint += "^C1" + "\r\n";//1-метка
                toPrint += "^XSETBAR,ADDWHITE,0" + "\r\n";
                toPrint += "^XSET,CODEPAGE,16" + "\r\n";
                toPrint += "^XSET,UNICODE,2" + "\r\n";
                // ^L closes the setup block and is the last header line, so field commands added
                // later follow it.
                toPrint += "^L" + "\r\n";//PrintReset command
            }
            return true;
        }
        /// <summary>
        /// Convenience overload that forwards with isDataMatrixGS1 set to true.
        /// </summary>
        public static bool CreatePrinterDataToPrint(MainParameters mParam, ShildClass shildr, PrinterInfo_Class printer, byte[] inData, out byte[] outdata)
        {
            return CreatePrinterDataToPrint(mParam, shildr, printer, inData, out outdata, true);
        }
        /// <summary>
        /// Walks shildr.Fields in order and appends each enabled field's command to a copy of
        /// indata, then appends "E" and returns true. Any exception is logged under
        /// "Godex:CreatePrinterDataToPrint"; outdata is then an empty array and the result is
        /// false, so no partial stream is ever returned.
        /// </summary>
        public static bool CreatePrinterDataToPrint(MainParameters mParam, ShildClass shildr, PrinterInfo_Class printer, byte[] indata, out byte[] outdata, bool isDataMatrixGS1)
        {
            string bf;
            // Dots per millimetre. Every Xmm, Ymm, Wmm and Hmm value is multiplied by it; for
            // example 5 mm at PPM 8 becomes 40 dots.
            int atPPM = printer.PPM;
            // UTF-8 encoder used for barcode and image command text. Text and Data fields call
            // Encoding.UTF8 directly.
            Encoding enc = Encoding.UTF8;
            try
            {
                // The output list starts as a copy of indata. Whatever prefix the caller supplies
                // therefore comes before every field command and the final "E".
                List<byte> toPrint = new List<byte>(indata);
                // Fields are emitted in collection order, and that order is kept in the output
                // stream.
                foreach (FieldClass fieldr in shildr.Fields)
                {
                    // Maps the field's rotation in degrees to the printer code 0 to 3. Only
                    // exactly 90, 180 and 270 rotate; any other value, such as 45 or -90, prints
                    // unrotated as 0.
                    int angle = 0;
                    switch (fieldr.Angle)
                    {
                        case 90:
                            angle = 1;
                            break;
                        case 180:
                            angle = 2;
                            break;
                        case 270:
                            angle = 3;
                            break;
                        default:
                            angle = 0;
                            break;
                    }
                    // Every branch checks isUse > 0 first, so a field with isUse zero or negative
                    // adds nothing to the stream.
                    switch (fieldr.fType)
                    {
                        case FieldTypes.Text:
                        case FieldTypes.Data:
                            // Text and Data fields give a single AT line. The rotation code {5}
                            // and the P1/P2 choice {6} are written next to each other with no
                            // comma, for example "0P1".
                            if(fieldr.isUse > 0)
                            {
                                // Example: FontSize 10 at PPM 8 gives 10*8*10 = 800, and 800/28 =
                                // 28 after integer truncation. The same value is used for both
                                // width and height.
                                int fontSize = fieldr.FontSize * printer.PPM * 10 / 28;
                                // Worked line for font F, Xmm 5, Ymm 10, PPM 8, FontSize 10, no
                                // rotation, no CENTER and content Hi:
                                // "ATF,40,80,28,28,0,0P1,0,0,Hi". The content goes in as is, with
                                // no quote escaping.
                                bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                          fieldr.GogexFont,
                                          fieldr.Xmm * atPPM, fieldr.Ymm * atPPM,
                                          fontSize, fontSize, angle, //Задает ширину и высоту шрифта
                                          (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                          fieldr.Content);
                                // The text is turned into bytes with Encoding.UTF8, so non-ASCII
                                // characters become multi-byte sequences.
                                toPrint.AddRange(Encoding.UTF8.GetBytes(bf));
                            }
                            break;
                        // Box fields split their content into several lines and write one AT
                        // command per line. Each line is shifted by 0.35 * FontSize mm per line
                        // index, in a direction that follows the rotation.
                        case FieldTypes.Box:
                            if (fieldr.isUse > 0)
                            {
                                int fontSize = fieldr.FontSize * printer.PPM * 10 / 28;
                                // Newlines become spaces, and each "<br>" becomes a carriage
                                // return before the split. Any carriage return already in the
                                // content also starts a new line. "a<br>b" gives two lines; an
                                // empty content still gives one empty line.
                                string[] vals = fieldr.Content.Replace('\n', ' ').Replace("<br>", "\r").Split('\r');
                                for (int i = 0; i < vals.Length; i++)
                                {
                                    // Each double quote in a line is replaced by the sequence \["]
                                    // before it is placed in the command. Text fields do not get
                                    // this treatment.
                                    string val = vals[i].Replace("\"", "\\[\"]");
                                    // The switch uses the raw Angle, but the same three values as
                                    // the angle mapping. For 90 the lines step toward smaller X,
                                    // for 180 toward smaller Y, for 270 toward larger X, and by
                                    // default toward larger Y.
                                    switch (fieldr.Angle)
                                    {
                                        case 90:
                                            bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                      fieldr.GogexFont,
                                                      (int)(((-0.35) * fieldr.FontSize * i + fieldr.Xmm) * atPPM), fieldr.Ymm * atPPM,
                                                      fontSize, fontSize, angle, //Задает ширину и высоту шрифта
                                                      (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                      val);
                                            break;
                                        case 180:
                                            bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                      fieldr.GogexFont,
                                                      fieldr.Xmm * atPPM, (int)(((-0.35) * fieldr.FontSize * i + fieldr.Ymm) * atPPM),
                                                      fontSize, fontSize, angle, //Задает ширину и высоту шрифта
                                                      (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                      val);
                                            break;
                                        case 270:
                                            bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                      fieldr.GogexFont,
                                                      (int)((0.35 * fieldr.FontSize * i + fieldr.Xmm) * atPPM), fieldr.Ymm * atPPM,
                                                      fontSize, fontSize, angle, //Задает ширину и высоту шрифта
                                                      (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                      val);
                                            break;
                                        default:
                                            bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                      fieldr.GogexFont,
                                                      fieldr.Xmm * atPPM, (int)((0.35 * fieldr.FontSize * i + fieldr.Ymm) * atPPM),
                                                      fontSize, fontSize, angle, //Задает ширину и высоту шрифта
                                                      (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                      val);

                                            break;

                                    }
                                    // Box lines are encoded with Encoding.Default rather than the
                                    // UTF-8 used for Text fields. Non-ASCII output here depends on
                                    // what the runtime's default encoding is.
                                    toPrint.AddRange(Encoding.Default.GetBytes(bf));

                                }
                            }
                            break;
                        // Graph fields become an R rectangle given by two corner points. FontSize
                        // is written twice, once as each of the last two line-thickness values.
                        // The corners are arranged so the shape turns around (Xmm, Ymm) with the
                        // rotation.
                        case FieldTypes.Graph:
                            if (fieldr.isUse > 0)
                            {
                                switch (fieldr.Angle)
                                {
                                    // At 90 degrees the height Hmm runs toward smaller X and the
                                    // width Wmm along Y. The box spans X from Xmm-Hmm to Xmm and Y
                                    // from Ymm to Ymm+Wmm.
                                    case 90:
                                        bf = String.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                            ((int)fieldr.Xmm - fieldr.Hmm) * atPPM,
                                                            ((int)fieldr.Ymm) * atPPM,
                                                            ((int)fieldr.Xmm) * atPPM,
                                                            ((int)fieldr.Ymm + fieldr.Wmm) * atPPM,
                                                            fieldr.FontSize);
                                        break;
                                    // At 180 degrees both extents run backward from the anchor, so
                                    // (Xmm, Ymm) becomes the lower-right corner.
                                    case 180:
                                        bf = String.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                            ((int)fieldr.Xmm - fieldr.Wmm) * atPPM,
                                                            ((int)fieldr.Ymm - fieldr.Hmm) * atPPM,
                                                            ((int)fieldr.Xmm) * atPPM,
                                                            ((int)fieldr.Ymm) * atPPM,
                                                            fieldr.FontSize);
                                        break;
                                    // At 270 degrees the width runs toward smaller Y and the
                                    // height toward larger X.
                                    case 270:
                                        bf = String.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                            ((int)fieldr.Xmm) * atPPM,
                                                            ((int)fieldr.Ymm - fieldr.Wmm) * atPPM,
                                                            ((int)fieldr.Xmm + fieldr.Hmm) * atPPM,
                                                            ((int)fieldr.Ymm) * atPPM,
                                                            fieldr.FontSize);
                                        break;
                                    default:
                                        // Unrotated example: Xmm 2, Ymm 3, Wmm 10, Hmm 5, PPM 8
                                        // and FontSize 2 give "R16,24,96,64,2,2".
                                        bf = String.Format("R{0},{1},{2},{3},{4},{4}\r\n",
                                                            ((int)fieldr.Xmm) * atPPM,
                                                            ((int)fieldr.Ymm) * atPPM,
                                                            ((int)fieldr.Xmm + fieldr.Wmm) * atPPM,
                                                            ((int)fieldr.Ymm + fieldr.Hmm) * atPPM,
                                                            fieldr.FontSize);
                                        break;
                                }
                                toPrint.AddRange(Encoding.Default.GetBytes(bf));
                            }
                            break;
                        // Barcode formats are matched by substring tests on the uppercased
                        // sFormat, in a fixed order; the first match writes its command and moves
                        // to the next field. A format that matches none of the tests writes
                        // nothing. The order matters: "EAN13+5" must be tested before "EAN13",
                        // because Contains("EAN13") would also match it.
                        case FieldTypes.BarCode:
                            if(fieldr.isUse > 0)
                                {
                                if (fieldr.sFormat.ToUpper().Contains("EAN8"))
                                {
                                    // EAN-8: position, FontSize written twice, bar height Hmm in
                                    // dots, rotation code, then the content as given.
                                    bf = String.Format("BB,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                        fieldr.Xmm*atPPM,
                                                        fieldr.Ymm*atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.Hmm*atPPM,
                                                        angle,
                                                        fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                if (fieldr.sFormat.ToUpper().Contains("EAN13+5"))
                                {
                                    // EAN-13 with an add-on uses the same parameter layout as
                                    // EAN-8 under the BG command.
                                    bf = String.Format("BG,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                        fieldr.Xmm*atPPM,
                                                        fieldr.Ymm*atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.Hmm*atPPM,
                                                        angle,
                                                        fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                if (fieldr.sFormat.ToUpper().Contains("EAN13"))
                                {
                                    bf = String.Format("BE,{0},{1},{2},{2},{3},{4},1,{5}\r\n",
                                                        fieldr.Xmm*atPPM,
                                                        fieldr.Ymm*atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.Hmm*atPPM,
                                                        angle,
                                                        fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                // ITF-14. The value bbb is the bar height in dots left after
                                // taking 10 dots per FontSize unit off Hmm*PPM. Example: Hmm 15,
                                // PPM 8, FontSize 3 gives 120 - 30 = 90. If bbb is zero or
                                // negative, neither the barcode nor its caption is written.
                                if (fieldr.sFormat.ToUpper().Contains("ITF14"))
                                {
                                    int bbb = fieldr.Hmm * atPPM - 10 * fieldr.FontSize;
                                    if (bbb > 0)
                                    {

                                        // FontSize and 2*FontSize+1 fill the two parameters that
                                        // follow the position. A "4" is appended to the content
                                        // before it is sent.
                                        bf = String.Format("BT2,{0},{1},{2},{3},{4},{5}B20515,0,{6}\r\n",
                                                            fieldr.Xmm*atPPM,
                                                            fieldr.Ymm*atPPM,
                                                            fieldr.FontSize,
                                                            2*fieldr.FontSize+1,
                                                            bbb,
                                                            angle,
                                                            fieldr.Content+"4");
                                        toPrint.AddRange(enc.GetBytes(bf));
                                        // The caption is written only when Addin is positive. Its
                                        // font size comes from Addin with the same PPM * 10 / 28
                                        // scaling as text fields.
                                        if (fieldr.Addin > 0)
                                        {
                                            int azz = fieldr.Addin * printer.PPM * 10 / 28;
                                            int azzx, azzy;
                                            // The caption is placed just past the bar height on
                                            // the side that matches the rotation: below when
                                            // unrotated, left at code 1, above at code 2, right at
                                            // code 3. The caption shows Content without the
                                            // appended "4".
                                            switch (angle)
                                            {
                                                default:
                                                    azzx = fieldr.Xmm * atPPM;
                                                    azzy = (fieldr.Ymm + fieldr.Hmm) * atPPM;
                                                    break;
                                                case 1:
                                                    azzx = (fieldr.Xmm - fieldr.Hmm) * atPPM;
                                                    azzy = fieldr.Ymm * atPPM;
                                                    break;
                                                case 2:
                                                    azzx = fieldr.Xmm * atPPM;
                                                    azzy = (fieldr.Ymm - fieldr.Hmm) * atPPM;
                                                    break;
                                                case 3:
                                                    azzx = (fieldr.Xmm + fieldr.Hmm) * atPPM;
                                                    azzy = fieldr.Ymm * atPPM;
                                                    break;
                                            }
                                            bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                      fieldr.GogexFont,
                                                      azzx, azzy,
                                                      azz, azz, angle, //Задает ширину и высоту шрифта
                                                      (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                      fieldr.Content);
                                            toPrint.AddRange(enc.GetBytes(bf));
                                        }
                                    }
                                    continue;
                                }
                                // GS1 DataMatrix. Each ";(" becomes the ASCII group separator
                                // (code 29), and the other parentheses are removed.
                                // "(01)123;(21)AB" becomes "01123", a separator, then "21AB".
                                if (fieldr.sFormat.ToUpper().Contains("GS1 DATAMATRIX"))
                                {
                                    // The cleaned value is written back into fieldr.Content. The
                                    // field object itself is changed, and a later call with the
                                    // same field sees the stripped text.
                                    fieldr.Content = fieldr.Content.Replace(";(", ((char)29).ToString()).Replace("(", "").Replace(")", "");
                                    // The data goes after a carriage return, preceded by its
                                    // character count. That count is taken from the cleaned
                                    // string's Length, not from its UTF-8 byte count. FontSize
                                    // fills the parameter marked as the ECC level.
                                    bf = String.Format("XRB{0},{1},{2},0,{3}\r{4}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.FontSize,//EccLevel
                                                        fieldr.Content.Length,
                                                        fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                // Both QR branches need an exact match of the whole uppercased
                                // format. A format like "QRCODE CENTER" matches neither, and no
                                // symbol is written for it.
                                if (fieldr.sFormat.ToUpper() == "GS1 QRCODE")
                                {
                                    // For QR content only ";(" is collapsed to "("; the other
                                    // parentheses stay in the data.
                                    string sss = fieldr.Content.Replace(";(", "(");
                                    bf = String.Format("W{0},{1},5,2,M,0,{2},{3},0\r{4}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.FontSize,//EccLevel
                                                        sss.Length,
                                                        sss);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                if (fieldr.sFormat.ToUpper() == "QRCODE")
                                {
                                    string sss = fieldr.Content.Replace(";(", "(");
                                    bf = String.Format("W{0},{1},5,2,M,0,{2},{3},0\r{4}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.FontSize,//EccLevel
                                                        sss.Length,
                                                        sss);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                // GS1 DataBar. ";(" becomes "#(" and then all parentheses are
                                // removed. "(01)123;(10)AB" becomes "01123#10AB". Bar height is
                                // written as Hmm * 2, not scaled by PPM.
                                if (fieldr.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                {
                                    string sss = fieldr.Content.Replace(";(", "#(").Replace("(", "").Replace(")", "");
                                    bf = String.Format("B56,{0},{1},{2},{5},0,{4},0,{3}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.FontSize,//EccLevel
                                                        sss, angle, fieldr.Hmm * 2);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    if (fieldr.Addin > 0)
                                    {
                                        // The caption measurement uses bracket notation instead:
                                        // "(01)123;(10)AB" becomes "[01]123[10]AB". It is used
                                        // only to compute the symbol's height, while the printed
                                        // caption shows the original Content.
                                        string a1 = fieldr.Content.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                                        // The encoder is built only to measure the stacked symbol.
                                        // Its row heights are summed and multiplied by FontSize to
                                        // get num33, the dot offset from the anchor to where the
                                        // caption goes.
                                        DatabarEncoder encoder = new(Symbology.DatabarExpandedStacked, a1, string.Empty, CompositeMode.CCA, fieldr.Hmm * 2);
                                        System.Collections.ObjectModel.Collection<SymbolData> rows = encoder.EncodeData();
                                        float iii = 0;
                                        foreach (SymbolData row in rows)
                                            iii += row.RowHeight;
                                        int num33 = (int)(iii * fieldr.FontSize);

                                        int azz = fieldr.Addin * printer.PPM * 10 / 28;
                                        int azzx, azzy;
                                        // The caption sits num33 dots from the anchor along the
                                        // rotated height axis: below, left, above or right for
                                        // codes 0 to 3.
                                        switch (angle)
                                        {
                                            default:
                                                azzx = fieldr.Xmm * atPPM;
                                                azzy = fieldr.Ymm * atPPM + num33;
                                                break;
                                            case 1:
                                                azzx = fieldr.Xmm * atPPM - num33;
                                                azzy = fieldr.Ymm * atPPM;
                                                break;
                                            case 2:
                                                azzx = fieldr.Xmm * atPPM;
                                                azzy = fieldr.Ymm * atPPM - num33;
                                                break;
                                            case 3:
                                                azzx = fieldr.Xmm * atPPM + num33;
                                                azzy = fieldr.Ymm * atPPM;
                                                break;
                                        }
                                        bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                                  fieldr.GogexFont,
                                                  azzx, azzy,
                                                  azz, azz, angle, //Задает ширину и высоту шрифта
                                                  (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                                  fieldr.Content);
                                        toPrint.AddRange(enc.GetBytes(bf));

                                    }
                                    continue;
                                }
                                // GS1-128 data is first passed through BarCodes.ReplaceSkb. The
                                // command gets FontSize and FontSize*2 after the position, then
                                // the height in dots, the rotation code and the data.
                                if (fieldr.sFormat.ToUpper().Contains("GS1-128"))
                                {
                                    string sss = BarCodes.ReplaceSkb(fieldr.Content);
                                        bf = String.Format("BU,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.sFormat,
                                                        fieldr.Hmm * atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.FontSize * 2,
                                                        sss,
                                                        angle);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    // Unlike ITF-14 and DataBar, this branch always writes the
                                    // caption, even when Addin is zero; its font size is then 0.
                                    // The caption text is the unmodified Content.
                                    int azz = fieldr.Addin * printer.PPM * 10 / 28;
                                    int azzx, azzy;
                                    switch (angle)
                                    {
                                        default:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm + fieldr.Hmm) * atPPM;
                                            break;
                                        case 1:
                                            azzx = (fieldr.Xmm - fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                        case 2:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm - fieldr.Hmm) * atPPM;
                                            break;
                                        case 3:
                                            azzx = (fieldr.Xmm + fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                    }
                                    bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                              fieldr.GogexFont,
                                              azzx, azzy,
                                              azz, azz, angle, //Задает ширину и высоту шрифта
                                              (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                              fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                if (fieldr.sFormat.ToUpper().Contains("SSCC"))
                                {
                                    // SSCC data is prefixed with "00" for the barcode. The caption
                                    // adds "(00)" to the front of Content, so "123" prints as
                                    // "(00)123".
                                    string sss = "00" + fieldr.Content;
                                    bf = String.Format("BU,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.sFormat,
                                                        fieldr.Hmm * atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.FontSize * 2,
                                                        sss,
                                                        angle);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    // The caption is always written here too, placed past the bar
                                    // height by the same rotation rules as GS1-128.
                                    int azz = fieldr.Addin * printer.PPM * 10 / 28;
                                    int azzx, azzy;
                                    switch (angle)
                                    {
                                        default:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm + fieldr.Hmm) * atPPM;
                                            break;
                                        case 1:
                                            azzx = (fieldr.Xmm - fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                        case 2:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm - fieldr.Hmm) * atPPM;
                                            break;
                                        case 3:
                                            azzx = (fieldr.Xmm + fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                    }
                                    bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                              fieldr.GogexFont,
                                              azzx, azzy,
                                              azz, azz, angle, //Задает ширину и высоту шрифта
                                              (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                              "(00)" + fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                    continue;
                                }
                                // Code 128 uses the BQ command with the same parameter order as
                                // GS1-128, but sends Content unchanged. "GS1-128" does not contain
                                // "CODE-128", so the earlier GS1-128 test does not capture it.
                                if (fieldr.sFormat.ToUpper().Contains("CODE-128"))
                                {
                                    bf = String.Format("BQ,{0},{1},{4},{5},{3},{7},0,{6}\r\n",
                                                        fieldr.Xmm * atPPM,
                                                        fieldr.Ymm * atPPM,
                                                        fieldr.sFormat,
                                                        fieldr.Hmm * atPPM,
                                                        fieldr.FontSize,
                                                        fieldr.FontSize*2,
                                                        fieldr.Content,
                                                        angle);
                                    toPrint.AddRange(enc.GetBytes(bf));

                                    // The caption is again written no matter what Addin is, and
                                    // shows the raw Content.
                                    int azz = fieldr.Addin * printer.PPM * 10 / 28;
                                    int azzx, azzy;
                                    switch (angle)
                                    {
                                        default:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm + fieldr.Hmm) * atPPM;
                                            break;
                                        case 1:
                                            azzx = (fieldr.Xmm - fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                        case 2:
                                            azzx = fieldr.Xmm * atPPM;
                                            azzy = (fieldr.Ymm - fieldr.Hmm) * atPPM;
                                            break;
                                        case 3:
                                            azzx = (fieldr.Xmm + fieldr.Hmm) * atPPM;
                                            azzy = fieldr.Ymm * atPPM;
                                            break;
                                    }
                                    bf = string.Format("AT{0},{1},{2},{3},{4},0,{5}{6},0,0,{7}\r\n", //Формат печати, аналогичном ^A
                                              fieldr.GogexFont,
                                              azzx, azzy,
                                              azz, azz, angle, //Задает ширину и высоту шрифта
                                              (fieldr.sFormat.ToUpper().Contains("CENTER")) ? "P2" : "P1",
                                              fieldr.Content);
                                    toPrint.AddRange(enc.GetBytes(bf));
                                }
                                // Reached after the Code 128 branch or when no format matched.
                                // Every enabled barcode field skips the break below, which is
                                // reached only for disabled fields.
                                continue;
                            }
                            break;
                        case FieldTypes.Image:
                            if (fieldr.isUse > 0)
                            {
                                if (fieldr.ImageInfo != null)
                                {
                                {
                                    ShildBmpInfo imageInfo = fieldr.ImageInfo;
                                    // The bitmap is written only when its data length equals
                                    // WidthBytes * HeigthPixels exactly. For example, 2 bytes wide
                                    // by 3 rows needs exactly 6 bytes; any other length, or
                                    // missing data, writes nothing.
                                    if (imageInfo != null && imageInfo.data != null && imageInfo.data.Length == imageInfo.WidthBytes * imageInfo.HeigthPixels)
                                    {
                                        // The Q header ends with a bare carriage return, and the
                                        // raw bitmap bytes follow it directly.
                                        bf = String.Format("Q{0},{1},{2},{3}\r", fieldr.Xmm * atPPM, fieldr.Ymm * atPPM, 
                                            imageInfo.WidthBytes, imageInfo.HeigthPixels);
                                        toPrint.AddRange(enc.GetBytes(bf));
                                        for (int i = 0; i < imageInfo.WidthBytes * imageInfo.HeigthPixels; i++)
                                        {
                                            // Each byte is bit-inverted before it is sent, so 0x0F
                                            // becomes 0xF0 and set pixels in the source become
                                            // clear bits in the output.
                                            byte b = (byte)~imageInfo.data[i];
                                            toPrint.Add(b);
                                        }
                                        // A CRLF follows the binary block so that the next field's
                                        // command starts on a new line.
                                        bf = "\r\n";
                                        toPrint.AddRange(enc.GetBytes(bf));
                                    }
                                }
                                    continue;
                                }
                            }
                            break;
                    }
                }
                // The closing E is added after all fields, and only when no exception occurred.
                toPrint.AddRange(Encoding.Default.GetBytes("E\r\n"));//выводим
                outdata = toPrint.ToArray();
                return true;
            }
            catch (Exception exx)
            {
                // Only the exception message is logged, not the stack trace, under this method's
                // tag.
                Logging.LogCatch(mParam, exx.Message, "Godex:CreatePrinterDataToPrint");
            }
            // Every failure returns an empty array rather than null, together with false.
            outdata = new byte[] { };
            return false;
        }

    }
}
