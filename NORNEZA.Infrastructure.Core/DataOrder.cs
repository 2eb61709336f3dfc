/*
 * Pairs a field name with a DbOrder direction to form one sort entry in a filter's Orders.
 */
namespace NORNEZA.Infrastructure.Core
{
   public class DataOrder
    {
        public string Field { get; set; }
        public DbOrder Order { get; set; }
    }
}
