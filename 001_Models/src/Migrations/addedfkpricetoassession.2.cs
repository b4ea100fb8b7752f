using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace Models.Migrations;

public partial class addedfkpricetoassession: Migration
{
  #region Constructors
  /// <summary>
  /// Empty Ctor
  /// </summary>
  public addedfkpricetoassession()
  { }
  #endregion
}
