// Stand-in for the Silverlight SDK's DataGrid (System.Windows.Controls.Data): a text column for
// each public property of the row type, a row per item, cell TextBlocks, and the current cell and
// selection events.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Windows.Controls
{
    public class DataGridRow : FrameworkElement
    {
        private readonly int index;
        internal readonly Dictionary<DataGridColumn, TextBlock> Cells = new Dictionary<DataGridColumn, TextBlock>();

        internal DataGridRow(int index) { this.index = index; }

        public int GetIndex() { return index; }
    }

    public class DataGridColumn
    {
        internal PropertyInfo Property;
        public object Header { get; set; }
        public bool CanUserSort { get; set; }

        public FrameworkElement GetCellContent(DataGridRow dataGridRow)
        {
            return dataGridRow.Cells[this];
        }
    }

    public class DataGridRowEventArgs : EventArgs
    {
        public DataGridRow Row { get; }
        internal DataGridRowEventArgs(DataGridRow row) { Row = row; }
    }

    public class DataGridAutoGeneratingColumnEventArgs : EventArgs
    {
        public DataGridColumn Column { get; }
        internal DataGridAutoGeneratingColumnEventArgs(DataGridColumn column) { Column = column; }
    }

    public class DataGrid : Control
    {
        private IEnumerable itemsSource;
        private object selectedItem;
        private DataGridColumn currentColumn;
        internal readonly List<DataGridRow> Rows = new List<DataGridRow>();

        public ObservableCollection<DataGridColumn> Columns { get; } = new ObservableCollection<DataGridColumn>();
        public bool IsReadOnly { get; set; }

        public event SelectionChangedEventHandler SelectionChanged;
        public event EventHandler<EventArgs> CurrentCellChanged;
        public event EventHandler<DataGridRowEventArgs> LoadingRow;
        public event EventHandler<DataGridRowEventArgs> UnloadingRow;
        public event EventHandler<DataGridAutoGeneratingColumnEventArgs> AutoGeneratingColumn;

        /// <summary>Drops the old rows (UnloadingRow), makes the columns once, then a row per item (LoadingRow).</summary>
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                foreach (DataGridRow row in Rows)
                    UnloadingRow?.Invoke(this, new DataGridRowEventArgs(row));
                Rows.Clear();
                itemsSource = value;
                SelectedItem = null;
                if (value == null)
                    return;
                // Columns are made only while none exist, with one text column for each public
                // property of the row type; Silverlight's DataGrid decides this by
                // AutoGenerateColumns, which this class lacks.
                if (Columns.Count == 0)
                {
                    Type rowType = value.GetType().GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                    foreach (PropertyInfo property in rowType.GetProperties())
                    {
                        DataGridColumn column = new DataGridColumn { Header = property.Name, Property = property };
                        AutoGeneratingColumn?.Invoke(this, new DataGridAutoGeneratingColumnEventArgs(column));
                        Columns.Add(column);
                    }
                }
                int index = 0;
                foreach (object item in value)
                {
                    // A row is built and LoadingRow is raised for every item at once;
                    // Silverlight's DataGrid virtualizes rows and raises LoadingRow only as rows
                    // come into view, reusing them after UnloadingRow.
                    DataGridRow row = new DataGridRow(index++);
                    foreach (DataGridColumn column in Columns)
                        row.Cells[column] = new TextBlock { Text = Convert.ToString(column.Property.GetValue(item)) };
                    Rows.Add(row);
                    LoadingRow?.Invoke(this, new DataGridRowEventArgs(row));
                }
            }
        }

        public DataGridColumn CurrentColumn
        {
            get { return currentColumn; }
            set
            {
                currentColumn = value;
                CurrentCellChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set { SelectionChangedEventArgs.Select(this, ref selectedItem, value, SelectionChanged); }
        }

        /// <summary>The header and one line a row: each cell's text, underlined as _text_, with its colour when set.</summary>
        internal override string Describe()
        {
            if (itemsSource == null)
                return "";
            List<string> lines = new List<string> { string.Join(" | ", Columns.Select(c => c.Header)) };
            foreach (DataGridRow row in Rows)
                lines.Add(string.Join(" | ", Columns.Select(c => Cell(row.Cells[c]))));
            return "\n    " + string.Join("\n    ", lines);
        }

        private static string Cell(TextBlock cell)
        {
            string text = cell.TextDecorations == TextDecorations.Underline ? "_" + cell.Text + "_" : cell.Text;
            return cell.Foreground == null ? text : text + " " + cell.Foreground;
        }
    }
}
