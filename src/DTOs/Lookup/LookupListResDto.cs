/*
 * Response shape for a lookup list, where each item has an id, a name and a Farsi name.
 */
namespace RalneRex.Src.DTOs.Lookup;

public class LookupListResDto
{
    public List<LookupListItemResDto> Items { get; set; } = null!;
}
public class LookupListItemResDto
{
    public long Id { get; set; }
    public string Name { get; set; } = null!;
    public string FarsiName { get; set; } = null!;
}
