namespace Models.Migrations {
    #nullable disable

    /// <inheritdoc />
    public partial class addedworkspacecolconfigs : Microsoft.EntityFrameworkCore.Migrations.Migration {
    }
}
