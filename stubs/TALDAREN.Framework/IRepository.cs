// Stand-in for the maker's TALDAREN.Framework: the base of the library's repository contracts.
namespace TALDAREN.Framework.Repository;

/// <summary>
/// A store of <typeparamref name="T"/> entities.
/// </summary>
public interface IRepository<T>
{
}
