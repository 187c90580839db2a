using Elladex.Messaging.Outbox.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace Elladex.Messaging.Outbox.Tests;

public class MigratorTests
{
    [Fact]
    public async Task MigrateTwice_OnSchemaWithQuote_CreatesTableAndRecordsVersionOnce()
    {
        var options = TestEnv.Options("t\"" + Guid.NewGuid().ToString("N"));
        await using var services = new ServiceCollection().AddLogging().AddNatsOutbox(options).BuildServiceProvider();
        var migrator = services.GetRequiredService<IOutboxMigrator>();

        await migrator.MigrateAsync();
        await migrator.MigrateAsync();

        Assert.Equal(1L, await TestEnv.ScalarAsync(
            "SELECT count(*) FROM information_schema.tables WHERE table_schema = $1 AND table_name = 'outbox_messages'",
            options.Schema));
        var schema = options.Schema.Replace("\"", "\"\"");
        Assert.Equal(1L, await TestEnv.ScalarAsync(
            $"SELECT count(*) FROM \"{schema}\".outbox_schema_migrations WHERE version = '001_init'"));
    }
}
