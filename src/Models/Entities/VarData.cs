namespace TALDAREN.Unit.RuntimeValue.Models.Entities;

/// <summary>
/// Stored variable data, read by id through IVarDataRepository.
/// </summary>
public class VarData
{
    public int Id { get; set; }
}
