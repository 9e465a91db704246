/*
 * Data shapes for saving grid column layouts as JSON. Each ColumnState records one column's id,
 * width, sort order and system flag. ColumnStates wraps the column list with change markers and a
 * format version.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MelnoTec.Common;
using MelnoTec.Common.Convert;
using MelnoTec.Common.GUI;
using System.ComponentModel;

namespace MelnoTec.DMS
{
    class ColumnState
    {
        public bool IsSystemColumn;
        public string Id;
        public int Width;
        public ColumnSortOrder SortOrder;
    }

    class ColumnStates
    {
        public List<ColumnState> Columns;
        public DateTime LastMajorChange;
        /// <summary>
        /// Nullable, so it can be missing or null, yet it starts as false.
        /// </summary>
        public bool? MinorChanges = false;
        

        /// <summary>
        /// With Populate, Json.NET writes 1 into Version when the JSON has no Version property.
        /// Saved states without the property therefore load as version 1 rather than 0.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(1)]
        public int Version;
    }
}
