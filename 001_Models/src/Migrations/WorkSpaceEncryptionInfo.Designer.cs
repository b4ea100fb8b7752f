using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260303095633_WorkSpaceEncryptionInfo")]
    public partial class WorkSpaceEncryptionInfo : Migration
    {
    }
}
