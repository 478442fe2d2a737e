// Stand-in for the netDxf library (blocks): only what DaldaVo.IO.NetDxf calls.
using netDxf.Entities;

namespace netDxf.Blocks;

public sealed class Block(string name, IEnumerable<EntityObject> entities, IEnumerable<AttributeDefinition> attributes)
{
	internal string Name { get; } = name;
	internal List<EntityObject> Entities { get; } = entities.ToList();
	internal List<AttributeDefinition> AttributeDefinitions { get; } = attributes.ToList();
	public Vector3 Origin { get; set; }
}
