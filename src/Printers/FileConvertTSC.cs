/*
 * Builds the command bytes and setup lines for a label printer that takes a line-based text
 * command language (CLS, TEXT, BARCODE, QRCODE, DMATRIX, RSS, BITMAP, BOX, PRINT).
 * CreatePrinterDataToPrint copies caller-supplied header bytes, walks the label's field list in
 * order, and turns each enabled field into one or more command lines. Millimetre positions are
 * scaled by the printer's PPM, and a final PRINT line carries the copy count.
 * CreatePrinterSettings separately produces the page setup lines, either as an array or as one CR
 * LF-joined string. The ReplacePartForPrint helpers turn the key letters Y, M, D, h, m and s into
 * composite-format placeholders {0} to {5}.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;

namespace Printers
{
    /// <summary>
    /// Holds only static members and no fields, so every call works from its arguments alone.
    /// </summary>
    class FileConvertTSC
    {
        /// <summary>
        /// Escapes every double quote as \["] for use inside a quoted command argument, then puts
        /// back the unescaped text of &lt;q&gt;...&lt;/q&gt; sections so quotes there stay raw.
        /// Matches in the original and in the escaped string are paired by index, and only the
        /// first min(count) pairs are restored. Example: a"b&lt;q&gt;"c"&lt;/q&gt; first becomes
        /// a\["]b&lt;q&gt;\["]c\["]&lt;/q&gt;, then a\["]b&lt;q&gt;"c"&lt;/q&gt;.
        /// </summary>
        private static string GetTSCFormatTextConvert(string str)
        {
            // .+ is greedy and does not cross line breaks, so within one line the match runs from
            // the first <q> to the last </q>, taking any text between separate pairs with it.
            string openCloseTag = @"<q>.+</q>"; // open tag <q> for keep string as it is
            var openCloseTagMatches = System.Text.RegularExpressions.Regex.Matches(str, openCloseTag);
            // Matching is done on the original string first, so the raw section text is kept for
            // the restore step below.
            string TSCStr = str.Replace("\"", @"\[""]");
            if (openCloseTagMatches.Count > 0)
            {
                //recover tag <q> </q>
                var TSCopenCloseTagMatches = System.Text.RegularExpressions.Regex.Matches(TSCStr, openCloseTag);
                // The escaped string is matched again because escaping lengthens the sections;
                // pairing stops at the shorter of the two match lists.
                int ii = Math.Min(openCloseTagMatches.Count, TSCopenCloseTagMatches.Count);
                for (int i = 0; i < ii; i++)
                {
                    // string.Replace swaps every occurrence of the escaped section text, not just
                    // the matched position.
                    TSCStr = TSCStr.Replace(TSCopenCloseTagMatches[i].Value, openCloseTagMatches[i].Value);
                }
            }
            return TSCStr;
        }
        // Convert Data shilds to printer data
        public static bool CreatePrinterDataToPrint(
            Common.MainParameters mParam,
            Common.ShildClass shildr,
            Common.PrinterInfo_Class printer,
            byte[] indata,
            out byte[] outdata)
        {
            // Defaults isDataMatrixGS1 to true, so GS1 DataMatrix fields get the ~1 prefix.
            return CreatePrinterDataToPrint(mParam, shildr, printer, indata, out outdata, true);
        }
        // Convert Data shilds to printer data
        public static bool CreatePrinterDataToPrint(
            Common.MainParameters mParam,
            Common.ShildClass shildr,
            Common.PrinterInfo_Class printer,
            byte[] indata,
            out byte[] outdata,
            bool isDataMatrixGS1)
        {
            // Defaults the copy count to 1, which becomes the argument of the closing PRINT line.
            return CreatePrinterDataToPrint(mParam, shildr, printer, indata, out outdata, isDataMatrixGS1, 1);
        }

        // Convert Data shilds to printer data
        public static bool CreatePrinterDataToPrint(
            Common.MainParameters mParam,
            Common.ShildClass shildr,
            Common.PrinterInfo_Class printer,
            byte[] indata,
            out byte[] outdata,
            bool isDataMatrixGS1,
            int numCopy)
        {
            
            string flds;
            string fontName;
            // Every coordinate below is millimetres times PPM in integer arithmetic. For example,
            // Xmm 10 at PPM 8 gives 80.
            int PPM = printer.PPM;
            // All command text is encoded as UTF-8, matching the CODEPAGE UTF-8 line that
            // CreatePrinterSettings emits.
            System.Text.Encoding cp866 = Encoding.UTF8;


            // Any exception while building is logged below, and the method returns false with an
            // empty array; partial output is dropped.
            try
            {
                // Header
                List<byte> bFldx = new List<byte>(indata);
                // Clear
                bFldx.AddRange(cp866.GetBytes("CLS\r\n"));

                // Fields are emitted in list order. Fields with isUse of zero or less produce
                // nothing, and field types without a case here are skipped.
                foreach (var fld in shildr.Fields)
                {
                    switch (fld.fType)
                    {
                        case Common.FieldTypes.Text:
                            {
                                if (fld.isUse > 0)
                                {
                                    // The font name is the field font plus .TTF, upper-cased; for
                                    // example, arial becomes ARIAL.TTF.
                                    fontName = string.Format("{0}.TTF", fld.FontName).ToUpper();
                                    string convertTXT = GetTSCFormatTextConvert(fld.Content);
                                    // Text outside <q> tags ends up inside quotes and tagged text
                                    // ends up outside them. Each tag turns into a quote and the
                                    // whole is wrapped in quotes, then every empty pair "" is
                                    // removed. Example: ab gives "ab", while <q>A</q> gives ""A""
                                    // and then A.
                                    convertTXT = "\"" + convertTXT.Replace("<q>", "\"").Replace("</q>", "\"") + "\"";
                                    convertTXT = convertTXT.Replace("\"\"", "");
                                    flds = string.Format(
                                            "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6}, {4}",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fontName,
                                            fld.FontSize,
                                            convertTXT,
                                            fld.Angle,
                                            fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                    bFldx.AddRange(cp866.GetBytes(flds + "\r\n"));
                                }
                            }
                            break;

                        // Unlike Text, the content goes between quotes exactly as given, with no
                        // quote escaping and no <q> handling.
                        case Common.FieldTypes.Data:
                            {
                                if (fld.isUse > 0)
                                {
                                    fontName = string.Format("{0}.TTF", fld.FontName).ToUpper();
                                    flds = string.Format(
                                            "TEXT {0},{1},\"{2}\",{5},{3},{3},{6}, \"{4}\"",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fontName,
                                            fld.FontSize,
                                            fld.Content,
                                            fld.Angle,
                                            fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                    bFldx.AddRange(cp866.GetBytes(flds + "\r\n"));
                                }
                            }
                            break;

                        case Common.FieldTypes.Box:
                            {
                                if (fld.isUse > 0)
                                {
                                    // Raw newlines become spaces first, so only <br> starts a new
                                    // line, though any \r already in the content also splits. For
                                    // example, a\nb<br>c gives the lines "a b" and "c".
                                    string[] bb = fld.Content.Replace('\n', ' ').Replace("<br>", "\r").Split('\r');
                                    for (int ij = 0; ij < bb.Length; ij++)
                                    {
                                        string zaslon = bb[ij];
                                        // Each line is escaped on its own, the same way
                                        // GetTSCFormatTextConvert treats quotes, but with no <q>
                                        // handling.
                                        zaslon = zaslon.Replace("\"", @"\[""]");
                                        fontName = string.Format("{0}.TTF", fld.FontName).ToUpper();
                                        switch (fld.Angle)
                                        {
                                            case 90:
                                                flds = string.Format(
                                                    "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6}, \"{4}\"",
                                                    (int)((-0.35 * fld.FontSize * ij + fld.Xmm) * PPM),
                                                fld.Ymm * PPM,
                                                fontName,
                                                fld.FontSize,
                                                zaslon,
                                                fld.Angle,
                                                fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                                break;
                                            case 180:
                                                flds = string.Format(
                                                    "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6}, \"{4}\"",
                                                    fld.Xmm * PPM,
                                                    (int)((-0.35 * fld.FontSize * ij + fld.Ymm) * PPM),
                                                    fontName,
                                                    fld.FontSize,
                                                    zaslon,
                                                    fld.Angle,
                                                    fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                                break;
                                            case 270:
                                                flds = string.Format(
                                                    "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6}, \"{4}\"",
                                                    (int)((0.35 * fld.FontSize * ij + fld.Xmm) * PPM),
                                                fld.Ymm * PPM,
                                                fontName,
                                                fld.FontSize,
                                                zaslon,
                                                fld.Angle,
                                                fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                                break;
                                            default:
                                                flds = string.Format(
                                                    "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6}, \"{4}\"",
                                                    fld.Xmm * PPM,
                                                    (int)((0.35 * fld.FontSize * ij + fld.Ymm) * PPM),
                                                    fontName,
                                                    fld.FontSize,
                                                    zaslon,
                                                    fld.Angle,
                                                    fld.sFormat.ToUpper().Contains("CENTER") ? 2 : 0);
                                                break;
                                        }
                                        bFldx.AddRange(cp866.GetBytes(flds + "\r\n"));
                                    }
                                }
                            }
                            break;

                        case Common.FieldTypes.BarCode:
                            {
                                // The font name is computed even for disabled fields; only the
                                // Addin human-readable lines below use it.
                                fontName = string.Format("{0}.TTF", fld.FontName).ToUpper();
                                if (fld.isUse > 0)
                                {
                                    // Branches are tested in this order and the first match wins.
                                    // For EAN8, the arguments are x, y, sFormat as the type,
                                    // height Hmm*PPM, fixed 1, angle, FontSize as both widths,
                                    // then the content.
                                    if (fld.sFormat.ToUpper().Contains("EAN8"))
                                    {
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"{2}\",{3},1,{6},{4},{4},\"{5}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.Content,
                                            fld.Angle);
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("EAN13+5"))
                                    {
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"{2}\",{3},1,{6},{4},{4},\"{5}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.Content,
                                            fld.Angle);
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("EAN13"))
                                    {
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"{2}\",{3},1,{6},{4},{4},\"{5}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.Content,
                                            fld.Angle);
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("ITF14"))
                                    {
                                        // This variant writes 0 in place of EAN's fixed 1, with
                                        // FontSize as the narrow width and twice it as the wide
                                        // width; for example, FontSize 2 gives 2 and 4.
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"{2}\",{3},0,{7},{4},{5},\"{6}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.FontSize * 2,
                                            fld.Content,
                                            fld.Angle);
                                        bFldx.AddRange(cp866.GetBytes(flds));

                                        // With Addin above zero, the content is also printed as a
                                        // TEXT line in font size Addin. It is placed Hmm mm past
                                        // the origin in the direction that suits the rotation,
                                        // with alignment fixed at 0. Default example: Ymm 10, Hmm
                                        // 15, PPM 8 gives y = 200.
                                        if (fld.Addin > 0)
                                        {
                                            int fontsize = fld.Addin;
                                            int x;
                                            int y;
                                            switch (fld.Angle)
                                            {
                                                case 90: x = (fld.Xmm - fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                case 180: x = fld.Xmm * PPM; y = (fld.Ymm - fld.Hmm) * PPM; break;
                                                case 270: x = (fld.Xmm + fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                default: x = fld.Xmm * PPM; y = (fld.Ymm + fld.Hmm) * PPM; break;
                                            }
                                            flds = string.Format(
                                                "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6},\"{4}\"\r\n",
                                                x, y, fontName, fontsize, fld.Content, fld.Angle, 0);
                                            bFldx.AddRange(cp866.GetBytes(flds));
                                        }
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("GS1 DATAMATRIX"))
                                    {
                                        // The size computed from the raw content is written twice,
                                        // after the x-prefixed FontSize.
                                        int size = ShildConverter.BarCodes.getSizeDMatrix(fld.Content);
                                        string fld_content = ShildConverter.BarCodes.ReplaceSkb(fld.Content);
                                        // ~ is doubled first so that the ~] added for the 0x1D
                                        // separator is not doubled too; for example, A~B<0x1D>C
                                        // becomes A~~B~]C. 126 in c126 is the ASCII code of ~.
                                        fld_content = fld_content
                                            .Replace("~", "~~")
                                            .Replace(@"""", @"\[""]")
                                            .Replace("\u001D", "~]");
                                        // The ~1 prefix goes outside the escaping, so it stays
                                        // single.
                                        if (isDataMatrixGS1)
                                        {
                                            flds = string.Format(
                                                "DMATRIX  {0},{1},{2},{3},c126,x{4},{5},{5},\"~1{6}\"\r\n",
                                                fld.Xmm * PPM,
                                                fld.Ymm * PPM,
                                                fld.Wmm * PPM,
                                                fld.Hmm * PPM,
                                                fld.FontSize,
                                                size,
                                                fld_content);
                                        }
                                        else
                                        {
                                            flds = string.Format(
                                                "DMATRIX  {0},{1},{2},{3},c126,x{4},{5},{5},\"{6}\"\r\n",
                                                fld.Xmm * PPM,
                                                fld.Ymm * PPM,
                                                fld.Wmm * PPM,
                                                fld.Hmm * PPM,
                                                fld.FontSize,
                                                    size,
                                                fld_content);
                                        }
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    // Added Cod_QR 2024.10.07
                                    else if (fld.sFormat.ToUpper() == "GS1 QRCODE")
                                    {
                                        // HDE HDS= 0x1B 0x48 0x44 0x45-> remove ";(" -> "("
                                        string content_new = fld.Content.Replace(";(", "(");
                                        // The data is prefixed with B and its four-digit length,
                                        // counted after the ";(" replacement. For example, ABC
                                        // becomes B0003ABC.
                                        content_new = string.Format("B{0:0000}{1}", content_new.Length, content_new);
                                        flds = string.Format(
                                            "QRCODE  {0},{1},L,{2},M,0,M2,S1,\"{3}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.FontSize,
                                            content_new);
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    else if (fld.sFormat.ToUpper() == "QRCODE")
                                    {
                                        string content_new = fld.Content;
                                        // The plain QR branch uses the same length prefix on the
                                        // unchanged content.
                                        content_new = string.Format("B{0:0000}{1}", content_new.Length, content_new);
                                        flds = string.Format(
                                            "QRCODE  {0},{1},L,{2},M,0,M2,S1,\"{3}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.FontSize,
                                            content_new);
                                        bFldx.AddRange(cp866.GetBytes(flds));
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("CODE-128"))
                                    {
                                        // Writes type 128, then fixed 0, the angle, FontSize and
                                        // twice FontSize as widths, and a fixed 1 before the
                                        // content.
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"128\",{3},0,{7},{4},{5},1,\"{6}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.FontSize * 2,
                                            fld.Content,
                                            fld.Angle);
                                        bFldx.AddRange(cp866.GetBytes(flds));

                                        if (fld.Addin > 0)
                                        {
                                            int fontsize = fld.Addin;
                                            int x;
                                            int y;
                                            switch (fld.Angle)
                                            {
                                                case 90: x = (fld.Xmm - fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                case 180: x = fld.Xmm * PPM; y = (fld.Ymm - fld.Hmm) * PPM; break;
                                                case 270: x = (fld.Xmm + fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                default: x = fld.Xmm * PPM; y = (fld.Ymm + fld.Hmm) * PPM; break;
                                            }
                                            flds = string.Format(
                                                "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6},\"{4}\"\r\n",
                                                x, y, fontName, fontsize, fld.Content, fld.Angle, 0);
                                            bFldx.AddRange(cp866.GetBytes(flds));
                                        }
                                    }
                                    else if (fld.sFormat.ToUpper().Contains("GS1-128"))
                                    {
                                        // Content goes through ReplaceSkb before being written as
                                        // an EAN128 barcode. The human-readable line below uses
                                        // the original content, with ";(" shortened to "(".
                                        string content_new = ShildConverter.BarCodes.ReplaceSkb(fld.Content);
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"EAN128\",{3},0,{7},{4},{5},1,\"{6}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.FontSize * 2,
                                            content_new,
                                            fld.Angle
                                            );
                                        bFldx.AddRange(cp866.GetBytes(flds));

                                        if (fld.Addin > 0)
                                        {
                                            int fontsize = fld.Addin;
                                            int x;
                                            int y;
                                            switch (fld.Angle)
                                            {
                                                case 90: x = (fld.Xmm - fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                case 180: x = fld.Xmm * PPM; y = (fld.Ymm - fld.Hmm) * PPM; break;
                                                case 270: x = (fld.Xmm + fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                default: x = fld.Xmm * PPM; y = (fld.Ymm + fld.Hmm) * PPM; break;
                                            }
                                            flds = string.Format(
                                                "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6},\"{4}\"\r\n",
                                                x, y, fontName, fontsize, fld.Content.Replace(";(","("), fld.Angle, 0);
                                            bFldx.AddRange(cp866.GetBytes(flds));
                                        }

                                    }
                                    else if (fld.sFormat.ToUpper().Contains("SSCC"))
                                    {
                                        // added 00 befor SSCC_Code
                                        string content_new = "00" + fld.Content;
                                        // For example, content 123 is encoded as 00123, and its
                                        // human-readable line below reads (00)123.
                                        flds = string.Format(
                                            "BARCODE {0},{1},\"EAN128\",{3},0,{7},{4},{5},1,\"{6}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.sFormat,
                                            fld.Hmm * PPM,
                                            fld.FontSize,
                                            fld.FontSize * 2,
                                            content_new,
                                            fld.Angle
                                            );
                                        bFldx.AddRange(cp866.GetBytes(flds));

                                        if (fld.Addin > 0)
                                        {
                                            int fontsize = fld.Addin;
                                            int x;
                                            int y;
                                            switch (fld.Angle)
                                            {
                                                case 90: x = (fld.Xmm - fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                case 180: x = fld.Xmm * PPM; y = (fld.Ymm - fld.Hmm) * PPM; break;
                                                case 270: x = (fld.Xmm + fld.Hmm) * PPM; y = fld.Ymm * PPM; break;
                                                default: x = fld.Xmm * PPM; y = (fld.Ymm + fld.Hmm) * PPM; break;
                                            }
                                            flds = string.Format(
                                                "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6},\"{4}\"\r\n",
                                                x, y, fontName, fontsize,"(00)" + fld.Content, fld.Angle, 0);
                                            bFldx.AddRange(cp866.GetBytes(flds));
                                        }

                                    }
                                    else if (fld.sFormat.ToUpper().Contains("GS1 DATABAR"))
                                    {
                                        // HDE HDS= 0x1B 0x48 0x44 0x45-> remove ";(" -> "("
                                        string content_new = fld.Content.Replace(";(", "#(").Replace("(", "").Replace(")", "");
                                        // Arguments are x, y, RSSEXP, angle, FontSize, fixed 1,
                                        // then Hmm*2, which is not scaled by PPM.
                                        flds = string.Format(
                                            "RSS {0},{1}, \"RSSEXP\",{4},{2},1,{5},\"{3}\"\r\n",
                                            fld.Xmm * PPM,
                                            fld.Ymm * PPM,
                                            fld.FontSize,
                                            content_new,
                                            fld.Angle,
                                            fld.Hmm * 2
                                            );
                                        bFldx.AddRange(cp866.GetBytes(flds));

                                        if (fld.Addin > 0)
                                        {
                                            // The bracketed form is built for the encoder. For
                                            // example, (01)123;(10)AB becomes (01)123[10)AB and
                                            // then [01]123[10]AB.
                                            string extensionStr = fld.Content.Replace(";(", "[").Replace('(', '[').Replace(')', ']');
                                            ShildConverter.DatabarEncoder encoder =
                                                new ShildConverter.DatabarEncoder(
                                                ShildConverter.Symbology.DatabarExpandedStacked,
                                                extensionStr,
                                                String.Empty,
                                                ShildConverter.CompositeMode.CCA,
                                                fld.Hmm * 2);
                                            // The encoder is run only to measure the symbol. The
                                            // row heights are summed and multiplied by FontSize,
                                            // without PPM, to give the text offset in dots; for
                                            // example, rows totalling 30 at FontSize 3 give 90.
                                            Collection<ShildConverter.SymbolData> CompBarCode = encoder.EncodeData();
                                            float symbolHeigthPixels = 0;
                                            foreach (var barCode in CompBarCode)
                                            {
                                                symbolHeigthPixels += barCode.RowHeight;
                                            }
                                            int symbolHeigth = (int)(symbolHeigthPixels * fld.FontSize);

                                            int fontsize = fld.Addin;
                                            int x;
                                            int y;
                                            switch (fld.Angle)
                                            {
                                                case 90: x = fld.Xmm * PPM - symbolHeigth; y = fld.Ymm * PPM; break;
                                                case 180: x = fld.Xmm * PPM; y = fld.Ymm * PPM - symbolHeigth; break;
                                                case 270: x = fld.Xmm * PPM + symbolHeigth; y = fld.Ymm * PPM; break;
                                                default: x = fld.Xmm * PPM; y = fld.Ymm * PPM + symbolHeigth; break;
                                            }
                                            flds = string.Format(
                                                "TEXT {0},{1}, \"{2}\",{5},{3},{3},{6},\"{4}\"\r\n",
                                                x,
                                                y,
                                                fontName,
                                                fontsize,
                                                fld.Content.Replace(";(", "("),
                                                fld.Angle, 0);
                                            bFldx.AddRange(cp866.GetBytes(flds));
                                        }

                                    }
                                }
                            }
                            break;

                        case Common.FieldTypes.Image:
                            {
                                if (fld.isUse > 0)
                                {
                                    // The bitmap is written only when the data length equals
                                    // WidthBytes * HeigthPixels; for example, 10 bytes by 50 rows
                                    // needs exactly 500 bytes. Otherwise the field is skipped
                                    // silently.
                                    if (fld.ImageInfo != null)
                                    {
                                        ShildConverter.ShildBmpInfo bmpInfo = fld.ImageInfo;
                                        if (bmpInfo != null)
                                        {
                                            var inData = bmpInfo.data;
                                            if (inData != null && inData.Length == (bmpInfo.WidthBytes * bmpInfo.HeigthPixels))
                                            {
                                                flds = string.Format(
                                                    "BITMAP {0},{1},{2},{3},0,",
                                                    fld.Xmm * PPM,
                                                    fld.Ymm * PPM,
                                                    bmpInfo.WidthBytes,
                                                    bmpInfo.HeigthPixels);
                                                bFldx.AddRange(cp866.GetBytes(flds));
                                                // Raw bitmap bytes are appended directly, bypassing
                                                // the text encoder, and the CR LF after them ends
                                                // the command.
                                                bFldx.AddRange(bmpInfo.data);
                                                flds = "\r\n";
                                                bFldx.AddRange(cp866.GetBytes(flds));
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case Common.FieldTypes.Graph:
                            if (fld.isUse > 0)
                            {
                                // BOX takes two corners and FontSize as the line thickness. The
                                // rectangle grows from the origin in the direction that suits the
                                // rotation. Default example: Xmm 5, Ymm 5, Wmm 20, Hmm 10, PPM 8
                                // gives BOX 40,40,200,120.
                                switch (fld.Angle)
                                {
                                    case 90:
                                        flds = String.Format("BOX {0},{1},{2},{3},{4},0", (fld.Xmm - fld.Hmm) * PPM, fld.Ymm * PPM, fld.Xmm * PPM, (fld.Ymm + fld.Wmm) * PPM, fld.FontSize);
                                        break;
                                    case 180:
                                        flds = String.Format("BOX {0},{1},{2},{3},{4},0", (fld.Xmm - fld.Wmm) * PPM, (fld.Ymm - fld.Hmm) * PPM, fld.Xmm * PPM, fld.Ymm * PPM, fld.FontSize);
                                        break;
                                    case 270:
                                        flds = String.Format("BOX {0},{1},{2},{3},{4},0", fld.Xmm * PPM, (fld.Ymm - fld.Wmm) * PPM, (fld.Xmm + fld.Hmm) * PPM, fld.Ymm * PPM, fld.FontSize);
                                        break;
                                    default:
                                        flds = String.Format("BOX {0},{1},{2},{3},{4},0", fld.Xmm * PPM, fld.Ymm * PPM, (fld.Xmm + fld.Wmm) * PPM, (fld.Ymm + fld.Hmm) * PPM, fld.FontSize);
                                        break;
                                }
                                bFldx.AddRange(cp866.GetBytes(flds + "\r\n"));
                            }
                            break;
                    }
                }

                // numCopy is written as given, with no range check.
                flds = String.Format("PRINT {0}\r\n", numCopy);
                bFldx.AddRange(cp866.GetBytes(flds));
                outdata = bFldx.ToArray();
                return true;
            }
            catch (Exception ee)
            {
                // Only the exception message is logged, tagged with the method name.
                Common.Logging.LogCatch(mParam, ee.Message, "TSC:CreatePrinterDataToPrint");
            }

            // An out parameter must be assigned on every path, so failure hands back an empty
            // array.
            outdata = new byte[] { };
            return false;
        }

        /// <summary>
        /// Joins the array overload's lines, adding CR LF after each one; for example, CLS and
        /// SPEED 4 give "CLS\r\nSPEED 4\r\n". The reset entry already ends in CR LF, so it is
        /// followed by a second line break. On failure, the result stays "".
        /// </summary>
        public static bool CreatePrinterSettings(
            Common.ShildClass shild,
            Common.PrinterInfo_Class printer,
            bool isReset,
            out string toPrint)
        {
            toPrint = "";
            string[] aString;
            if (CreatePrinterSettings(shild, printer, isReset, out aString)) 
            {
                foreach (var sItem in aString) 
                {
                    toPrint += String.Format("{0}\r\n", sItem);
                }
                return true;
            }
            return false;
        }

        // Create printer settings from shild parameters
        public static bool CreatePrinterSettings(
            Common.ShildClass shild, 
            Common.PrinterInfo_Class printer,
            bool isReset, 
            out string[] toPrint)
        {
            // Lines come out in a fixed order: the optional reset, CLS, the optional SPEED and
            // DENSITY, then DIRECTION, SIZE, GAP and CODEPAGE.
            string output;
            List<string> aString = new List<string>();
            try
            {
                if (isReset)
                {
                    // Splitting the literal ends the \x escape at 1b, so the entry starts with
                    // exactly one ESC character.
                    aString.Add("\x1b" + "!.\r\n");
                }
                //Main Settings
                aString.Add("CLS");
                // SPEED and DENSITY are omitted entirely when their value is zero.
                if (printer.Speed != 0)
                {
                    output = String.Format("SPEED {0}", printer.Speed);
                    aString.Add(output);
                }
                if (printer.Density != 0)
                {
                    output = String.Format("DENSITY {0}", printer.Density);
                    aString.Add(output);
                }
                // Any nonzero Direction is written as 1.
                output = String.Format("DIRECTION {0}", printer.Direction == 0 ? 0 : 1);
                aString.Add(output);
                // For example, width 58 and height 40 give SIZE 58 mm, 40 mm. The second GAP value
                // is always 0.
                output = String.Format("SIZE {0} mm, {1} mm", shild.shildWidth, shild.shildHeight);
                aString.Add(output);
                output = String.Format("GAP {0} mm, {1} mm", shild.shildGap, 0);
                aString.Add(output);
                output = "CODEPAGE UTF-8";
                aString.Add(output);

                // The list is copied element by element into the out array.
                toPrint = new string[aString.Count];
                for (int i = 0; i < aString.Count; i++)
                {
                    toPrint[i] = aString[i];
                }
                return true;
            }
            catch
            {
                // On failure, the array holds a single empty string rather than being empty.
                toPrint = new string[] { string.Empty };
                return false;
            }
        }

        /// <summary>
        /// Replaces every occurrence of the key letter with its placeholder, padding M, D, m and s
        /// to two digits. For example, D.M.Y becomes {2:00}.{1:00}.{0}. Placeholders contain only
        /// braces, digits and colons, so later keys never match inside them. The match is
        /// case-sensitive, so M and m stay distinct. Any other key leaves data unchanged and
        /// returns false.
        /// </summary>
        private static bool ReplacePartForPrint(char Key, ref string data)
        {
            String ConvStr = "";
            switch (Key)
            {
                case 'Y':
                    ConvStr = "{0}";
                    break;

                case 'M':
                    ConvStr = "{1:00}";
                    break;

                case 'D':
                    ConvStr = "{2:00}";
                    break;

                case 'h':
                    ConvStr = "{3}";
                    break;

                case 'm':
                    ConvStr = "{4:00}";
                    break;

                case 's':
                    ConvStr = "{5:00}";
                    break;

                default:
                    return false;
            }
            data = data.Replace(Key.ToString(), ConvStr);
            return true;
        }
        /// <summary>
        /// Uses the same key-to-index mapping but without padding, and uses a regex instead of
        /// string.Replace.
        /// </summary>
        private static bool ReplacePartForPrint(char Key, ref string data, bool isPrinterTime)
        {
            String ConvStr = "";
            if (isPrinterTime)
            {
                switch (Key)
                {
                    case 'Y':
                        ConvStr = "{0}";
                        break;

                    case 'M':
                        ConvStr = "{1}";
                        break;

                    case 'D':
                        ConvStr = "{2}";
                        break;

                    case 'h':
                        ConvStr = "{3}";
                        break;

                    case 'm':
                        ConvStr = "{4}";
                        break;

                    case 's':
                        ConvStr = "{5}";
                        break;

                    default:
                        return false;
                }
                // The placeholder is wrapped as "+{n}+", which closes the surrounding quote, adds
                // a value and reopens it. For example, D.M becomes "+{2}+"."+{1}+".
                ConvStr = "\"+" + ConvStr + "+\"";
            }
            else
            {
                switch (Key)
                {
                    case 'Y':
                        ConvStr = "{0}";
                        break;

                    case 'M':
                        ConvStr = "{1}";
                        break;

                    case 'D':
                        ConvStr = "{2}";
                        break;

                    case 'h':
                        ConvStr = "{3}";
                        break;

                    case 'm':
                        ConvStr = "{4}";
                        break;

                    case 's':
                        ConvStr = "{5}";
                        break;

                    default:
                        return false;
                }
            }
            // The one-letter character class matches only the key letter itself, so this replaces
            // each occurrence just as a literal replace would.
            Regex r = new Regex(string.Format("[{0}]", Key));
            data = r.Replace(data, ConvStr);
            return true;
        }

    }
}
