/*
 * Plain record of an agent: a numeric Id and a required Name.
 */
namespace Belroto.Audit.Usage.Core.Catalog
{
    public class Agent
    {
        public int Id { get; set; }
        public required string Name { get; set; }
    }
}
