using TALRONOR.Core.Localization;
using TALRONOR.Core.Net;

namespace TALRONOR.Carto.Canvas
{
    /// <summary>
    /// Kinds of operation in the canvas log. The numeric ids are fixed: 1 Stroke, 2 Fill, 3 Clear, 4 Patch.
    /// </summary>
    public enum OpType : byte
    {
        /// <summary>
        /// The byte values are part of the stored and sent log format. Renumbering breaks reading
        /// existing operations.
        /// </summary>
        Stroke = 1,
        Fill = 2,
        Clear = 3,
        Patch = 4
    }
}
