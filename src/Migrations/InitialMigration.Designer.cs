using Box.Applications.Synk.Helpers.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Box.Applications.Synk.Migrations
{
    [DbContext(typeof(ReportLogContext))]
    [Migration("20240527052512_InitialMigration")]
    public class InitialMigration : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "Cleaning",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LastCleanedTimestamp = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cleaning", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "RoutingEntries",
                columns: table => new
                {
                    ReportId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RoutingId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WasProcessed = table.Column<int>(type: "INTEGER", nullable: false),
                    ValidFromTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    NextTryTimestamp = table.Column<long>(type: "INTEGER", nullable: true),
                    Tries = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoutingEntries", x => new { x.ReportId, x.RoutingId });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Cleaning");

            migrationBuilder.DropTable(
                name: "RoutingEntries");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "7.0.16");

            modelBuilder.Entity("Box.Applications.Synk.Helpers.Database.Cleaning", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<long>("LastCleanedTimestamp")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("Cleaning");
                });

            modelBuilder.Entity("Box.Applications.Synk.Helpers.Database.RoutingEntry", b =>
                {
                    b.Property<Guid>("ReportId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("RoutingId")
                        .HasColumnType("TEXT");

                    b.Property<long?>("NextTryTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Tries")
                        .HasColumnType("INTEGER");

                    b.Property<long?>("ValidFromTimestamp")
                        .HasColumnType("INTEGER");

                    b.Property<int>("WasProcessed")
                        .HasColumnType("INTEGER");

                    b.HasKey("ReportId", "RoutingId");

                    b.ToTable("RoutingEntries");
                });
#pragma warning restore 612, 618
        }
    }
}
