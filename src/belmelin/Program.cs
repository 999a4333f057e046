using System.Text.Json.Serialization;
using belmelin.Data;
using Microsoft.EntityFrameworkCore;

// CreateOrder stores DateTime.Now, a local time, which Npgsql takes only in its legacy timestamp mode.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
builder.Services.AddDbContext<DorteTiaDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("DefaultConnection")));

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    scope.ServiceProvider.GetRequiredService<DorteTiaDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();
