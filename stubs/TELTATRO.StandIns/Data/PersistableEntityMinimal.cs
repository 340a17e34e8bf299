// Stand-in for TELTATRO.Data.Core (the maker's data library, not to be had): the base of every
// stored entity.
namespace TELTATRO.Data.Core;

public abstract class PersistableEntityMinimal
{
    public Guid _id { get; set; }
}
