namespace Models.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

[DbContext(typeof(WsmContext))]
[Migration("20260727101211_AddEc2UserToRemoteUsersGroup")]

public partial class AddEc2UserToRemoteUsersGroup : Migration
{
}
