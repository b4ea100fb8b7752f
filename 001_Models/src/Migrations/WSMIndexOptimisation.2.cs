#pragma warning disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(WsmContext))]
    [Migration("20260225134103_WSM-Index-Optimisation")]
    public partial class WSMIndexOptimisation : Migration
    {
    }
}
