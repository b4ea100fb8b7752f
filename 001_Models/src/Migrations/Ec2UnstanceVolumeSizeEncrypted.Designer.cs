using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260330145304_Ec2UnstanceVolumeSizeEncrypted")]
    public partial class Ec2UnstanceVolumeSizeEncrypted : Migration
    {
    }
}
