using System;

namespace TorroNix
{
	/// <summary>
	/// Defines the drive sorting order
	/// </summary>
	public class OrderAttribute : Attribute
	{
		/// <summary>
		/// The order
		/// </summary>
		public readonly int Order;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="order">The order</param>
		public OrderAttribute(int order) => Order = order;
	}
}
