// Placeholders: namespaces of Silverlight, its Toolkit and the PivotViewer control that the project
// imports but takes nothing from. Each holds one internal type so that the namespace exists.

namespace System.Windows.Ink { internal class Placeholder { } }
namespace System.Windows.Media.Animation { internal class Placeholder { } }
namespace System.Windows.Documents { internal class Placeholder { } }
namespace System.Windows.Graphics { internal class Placeholder { } }
namespace System.Windows.Resources { internal class Placeholder { } }
namespace System.Windows.Controls.DataVisualization.Charting.Primitives { internal class Placeholder { } }
namespace Microsoft.Pivot.Controls { internal class Placeholder { } }
namespace Microsoft.Pivot.Collections { internal class Placeholder { } }
namespace Microsoft.Pivot.Core.ViewModel.Filtering { internal class Placeholder { } }
namespace Microsoft.Pivot.Collections.Metadata { internal class Placeholder { } }
namespace Microsoft.Pivot.Controls.Metadata { internal class Placeholder { } }
namespace Microsoft.Pivot.Charting { internal class Placeholder { } }
namespace Microsoft.Pivot.VisualElements { internal class Placeholder { } }
namespace Microsoft.Pivot.VisualProperties { internal class Placeholder { } }
namespace Microsoft.Pivot { internal class Placeholder { } }
namespace Microsoft.Internal { internal class Placeholder { } }
namespace Microsoft.Pivot.Internal.ViewModel { internal class Placeholder { } }
namespace Microsoft.Internal.Controls { internal class Placeholder { } }
namespace Microsoft.Internal.VisualElement { internal class Placeholder { } }
namespace Microsoft.Internal.Converters { internal class Placeholder { } }
namespace Microsoft.Pivot.Internal.Converters { internal class Placeholder { } }
namespace Microsoft.Internal.Views { internal class Placeholder { } }
namespace Microsoft.Pivot.Internal.Media { internal class Placeholder { } }
namespace Microsoft.Pivot.Internal.Controls { internal class Placeholder { } }
namespace Microsoft.Pivot.Internal.VisualElement { internal class Placeholder { } }
namespace Microsoft.Internal.KeyValuePairStore { internal class Placeholder { } }
namespace Microsoft.Pivot.Core.Contracts { internal class Placeholder { } }
