using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;

#nullable disable

namespace Models.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20260119140342_AutoAddNewWorkSpacesToRebootSchedule")]
    partial class AutoAddNewWorkSpacesToRebootSchedule
    {
    }
}
