namespace Models.Dto;

/// <summary>
/// A directory computer account that no WorkSpace uses.
/// </summary>
public class ComputerObject
{
}
