#pragma warning disable 1591

namespace Models.Migrations {
    using System.Runtime.CompilerServices;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    
    [DbContext(typeof(global::Models.Context.WsmContext))]
    [Migration("20250623104050_added-global-encryption-cookies-flag")]
    public partial class addedglobalencryptioncookiesflag : Migration {
    }
}

#pragma warning restore 1591
