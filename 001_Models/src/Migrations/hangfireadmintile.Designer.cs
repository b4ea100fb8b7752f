#pragma warning disable CS8981

namespace Models.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

public partial class hangfireadmintile : Migration
{
}
