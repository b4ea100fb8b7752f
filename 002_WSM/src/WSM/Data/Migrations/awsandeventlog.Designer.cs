using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WSM.Models.Context;

#nullable disable

namespace WSM.Data.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20230407201012_aws-and-event-log")]
    partial class awsandeventlog
    {
    }
}
