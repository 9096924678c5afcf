using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;

namespace LANNOLOR.Amelia.Tools.ReportingEngine
{
    /// <summary>
    ///     Class ResultEntity.
    /// </summary>
    public class ResultEntity
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ResultEntity" /> class.
        /// </summary>
        public ResultEntity()
        {
            // Collections start empty so callers can add to them at once without null checks; the
            // setters are private, so these instances stay in place.
            Items = new Dictionary<ItemTypeEnum, IEnumerable<IRes1DDataSet>>();
            Quantities = new List<IQuantity>();
            ListDateTimes = new ListDateTimes();
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ResultEntity" /> class.
        /// </summary>
        /// <param name="listDateTimes">The list date times.</param>
        public ResultEntity(IList<DateTime> listDateTimes) : this()
        {
            // Replaces the empty list made by the parameterless constructor; the caller's list is
            // kept by reference, so later changes to it show up here. A null argument leaves the
            // property null.
            ListDateTimes = listDateTimes;
        }

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        ///     Gets the result items.
        /// </summary>
        /// <value>The result items.</value>
        /// <remarks>
        ///     Dictionary entities, where you must provide the item type and a list of the selected location ids.For instance
        ///     ("Node", [N1,N2,N3])
        /// </remarks>
        public Dictionary<ItemTypeEnum, IEnumerable<IRes1DDataSet>> Items { get; private set; }

        /// <summary>
        ///     Gets the result quantities.
        /// </summary>
        /// <value>The result quantities.</value>
        /// <remarks>
        ///     The quantities is list that should be extracted for the provided result items
        /// </remarks>
        public List<IQuantity> Quantities { get; private set; }

        /// <summary>
        ///     Gets the date times.
        /// </summary>
        /// <value>The date times.</value>
        /// <remarks>This should be provided for all items</remarks>
        public IList<DateTime> ListDateTimes { get; private set; }

        /// <summary>
        ///     Gets the item types.
        /// </summary>
        /// <value>The item types.</value>
        public List<ItemTypeEnum> ItemTypes => Items.Keys.ToList();

        /// <summary>
        ///     Gets the locations.
        /// </summary>
        /// <param name="itemType">Type of the item.</param>
        /// <returns>List&lt;System.String&gt;.</returns>
        public List<string> GetLocations(ItemTypeEnum itemType)
        {
            var list = new List<string>();
            // An item type that was never added gives an empty list rather than a
            // KeyNotFoundException.
            if (!Items.ContainsKey(itemType))
            {
                return list;
            }
            var enums = Items[itemType];
            if (enums != null)
            {
                // A null entry for a present key is tolerated and yields an empty list, the same
                // as a missing key; the order follows the stored sequence of data sets.
                list.AddRange(enums.Select(val => val.Id));
            }
            return list;
        }
    }
}
