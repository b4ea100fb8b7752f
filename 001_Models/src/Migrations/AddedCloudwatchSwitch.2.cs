namespace Models.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <summary>
    /// Класс, представляющий миграцию для добавления переключателя CloudWatch в состав полей БД.
    /// </summary>
    public partial class AddedCloudwatchSwitch : Migration
    {
    }
}
