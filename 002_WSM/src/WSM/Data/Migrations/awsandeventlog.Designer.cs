using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Models.Context;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace WSM.Data.Migrations
{
    [DbContext(typeof(WsmContext))]
    [Migration("20230407201012_aws-and-event-log")]
    partial class awsandeventlog
    {
    }
}
