// STAND-IN: replaces the outside GS1 DataBar encoder library (DatabarEncoder, Symbology,
// CompositeMode, SymbolData), which no served package provides. It does not encode GS1 DataBar:
// it returns rows of the size a DataBar Expanded Stacked symbol of the same data would have
// (34-module rows, 49 modules per two segments, one-module separators), with a bar pattern
// taken from the data bytes, so label layout and drawing code can run.
using System.Collections.ObjectModel;
using System.Text;

namespace ShildConverter
{
    public enum Symbology { DatabarExpandedStacked }
    public enum CompositeMode { None, CCA }

    public class SymbolData
    {
        private readonly byte[] rowData;
        public float RowHeight { get; }
        public int RowCount => rowData.Length;
        public SymbolData(byte[] data, float height) { rowData = data; RowHeight = height; }
        public byte[] GetRowData() => rowData;
    }

    public class DatabarEncoder
    {
        private readonly string data;
        private readonly int segments;

        public DatabarEncoder(Symbology symbology, string barcodeData, string compositeData, CompositeMode mode, int segmentsPerRow)
        {
            data = barcodeData ?? "";
            segments = Math.Max(2, segmentsPerRow - segmentsPerRow % 2);
        }

        public Collection<SymbolData> EncodeData()
        {
            var rows = new Collection<SymbolData>();
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            int totalSegments = Math.Max(2, (bytes.Length + 1) / 2 + 2);
            int rowCount = (totalSegments + segments - 1) / segments;
            int width = 49 * segments / 2 + 2;
            for (int r = 0; r < rowCount; r++)
            {
                if (r > 0) rows.Add(new SymbolData(new byte[width], 1));
                byte[] row = new byte[width];
                for (int i = 0; i < width; i++)
                {
                    byte b = bytes.Length == 0 ? (byte)0x55 : bytes[(r * width + i) / 8 % bytes.Length];
                    row[i] = (byte)(i < 2 || i >= width - 2 ? 1 : (b >> (i % 8)) & 1);
                }
                rows.Add(new SymbolData(row, 34));
            }
            return rows;
        }
    }
}
