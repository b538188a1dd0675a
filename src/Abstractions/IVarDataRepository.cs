/*
 * Repository of VarData entities that adds a nullable lookup by integer id.
 */
using System.Threading.Tasks;
using TALDAREN.Framework.Repository;
using TALDAREN.Unit.RuntimeValue.Models.Entities;

namespace TALDAREN.Unit.RuntimeValue.Abstractions;

public interface IVarDataRepository : IRepository<VarData>
{
    Task<VarData?> GetByIdAsync(int id);
}
