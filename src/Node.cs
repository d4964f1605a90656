using System.IO;

namespace Lorvotra;

/// <summary>A subscription node, stored as it is in the node cache.</summary>
internal sealed record Node(string Name, string Address, int Port)
{
    public bool IsDisplayable => !string.IsNullOrWhiteSpace(Name);

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Address) || Port is < 1 or > 65535)
        {
            throw new InvalidDataException("Node needs an address and a port from 1 to 65535.");
        }
    }
}
