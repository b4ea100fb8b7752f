using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    public partial class StoreHostName : Migration
    {
    }
}
