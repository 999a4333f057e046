/*
 * Starts the whole service in process through WebApplicationFactory and drives its Order routes
 * over HTTP against PostgreSQL. Every test in the class shares one Api instance, so the database
 * is reset and seeded once and orders accumulate from test to test. For that reason each test
 * finds its own orders by id, by explicit ids above a bound, or by a user no other test uses. Json
 * checks the status and parses the body, At walks into the result, and Create and Order build on
 * the seeded product.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using belmelin.Data;
using fenvavo_serve_dotnet.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace belmelin.Tests
{
    /// <summary>
    /// The service as Program starts it, on the database dortetia_tests, emptied once and given the rows
    /// that no route writes: product 1 with product material 1 of material type 1, and users u1 and u2.
    /// </summary>
    public class Api : WebApplicationFactory<Program>
    {
        public readonly HttpClient Http;

        public Api()
        {
            // Creating the client starts the host, so Program has already run its own
            // EnsureCreated before the reset below.
            Http = CreateClient();
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DorteTiaDbContext>();
            // Recreating the database also restarts its identity counters, so generated order ids
            // start low on every run.
            db.Database.EnsureDeleted();
            db.Database.EnsureCreated();
            // Orders refer to product 1, product material 1 and users u1 and u2, so these rows
            // must exist before any order is stored. EF fills the material's ProductId from the
            // product's collection.
            db.AddRange(new Product { ProductId = 1, ProductMaterials = [new() { ProductMaterialId = 1, MaterialType = new() { MaterialTypeId = 1 } }] },
                new User { Uid = "u1" }, new User { Uid = "u2" });
            db.SaveChanges();
        }

        /// <summary>
        /// Overrides the connection string that Program reads as DefaultConnection, so the service
        /// uses the test database.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseSetting("ConnectionStrings:DefaultConnection", "Host=localhost;Database=dortetia_tests;Username=postgres;Password=postgres");
    }

    public class OrderRouteTests(Api api) : IClassFixture<Api>
    {
        readonly HttpClient http = api.Http;

        /// <summary>
        /// Fails the test on any status other than 200 before parsing, so even callers that discard
        /// the result check that the route succeeded.
        /// </summary>
        static async Task<JsonElement> Json(Task<HttpResponseMessage> call)
        {
            var response = await call;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        // A value by a dotted path of names and indexes, such as "orderedProducts.0.status".
        static JsonElement At(JsonElement json, string path) =>
            path.Split('.').Aggregate(json, (e, p) => int.TryParse(p, out var i) ? e[i] : e.GetProperty(p));

        static int Id(JsonElement order) => At(order, "orderId").GetInt32();

        /// <summary>
        /// Keeps the array's order, so comparing against Ids also checks sorting.
        /// </summary>
        static int[] Ids(JsonElement orders) => [.. orders.EnumerateArray().Select(Id)];

        // An order of two products of product material 1, with a new customer.
        Task<JsonElement> Create(int orderId = 0, bool important = false, string uid = null) =>
            Json(http.PostAsJsonAsync("Order/CreateOrder", new { orderId, important, uid, customer = new { },
                orderedProducts = new[] { new { productId = 1, productMaterialId = 1 }, new { productId = 1, productMaterialId = 1 } } }));

        // The order as GetOrders lists it; Undefined when it is not listed.
        async Task<JsonElement> Order(int id) =>
            (await Json(http.GetAsync("Order/GetOrders/0/1000"))).EnumerateArray().SingleOrDefault(o => Id(o) == id);

        [Fact]
        public async Task RootAnswersPlainText() =>
            Assert.Equal("Ovo je podrazumevana ruta. DorteTia API", await http.GetStringAsync("/"));

        [Fact]
        public async Task CreateOrderJoinsProductsAndSetsDateAndStatus()
        {
            var order = await Create();
            Assert.Equal("Za izradu", At(order, "status").GetString());
            // The service and the test share one process and clock, so the stored local time must
            // fall within the minute before this check.
            Assert.InRange(At(order, "createdDate").GetDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(1, At(order, "orderedProducts.1.product.productId").GetInt32());
        }

        [Fact]
        public async Task GetOrdersListsProductMaterialsAndTheirTypesByDate()
        {
            var id = Id(await Create());
            var dates = (await Json(http.GetAsync("Order/GetOrders/0/1000"))).EnumerateArray().Select(o => At(o, "createdDate").GetDateTime()).ToList();
            // Plain listing is oldest first: sorting the dates must leave them unchanged. The
            // filtered and per-user routes put the newest first instead.
            Assert.Equal(dates.Order(), dates);
            Assert.Equal(1, At(await Order(id), "orderedProducts.1.productMaterial.materialType.materialTypeId").GetInt32());
        }

        [Fact]
        public async Task GetOrdersFilteredNarrowsByStatusAndImportanceAboveOrder2492NewestFirst()
        {
            // Ids 3001 and 3002 sit far above the generated ids. Order 2000 is important too, but
            // it is below the bound in the test name, so it must appear in no filtered list.
            await Create(3001, important: true, uid: "u1");
            await Create(3002);
            await Create(2000, important: true);
            // Only the status is sent, so 3002 moves to the status the checks below filter on.
            await Json(http.PutAsJsonAsync("Order/UpdateOrderStatus", new { orderId = 3002, status = "Poslato" }));

            Task<JsonElement> Filtered(object filters) => Json(http.PostAsJsonAsync("Order/GetOrdersFiltered/0/999", filters));
            // Empty filters narrow only by the id bound, and the orders come newest first. Exact
            // equality also needs every other test's orders to stay below the bound.
            Assert.Equal(new[] { 3002, 3001 }, Ids(await Filtered(new { })));
            Assert.Equal(new[] { 3002 }, Ids(await Filtered(new { statuses = new[] { "Poslato" } })));
            var important = await Filtered(new { important = true });
            Assert.Equal(new[] { 3001 }, Ids(important));
            // The filtered route fills in the user, the customer, and each product's materials and
            // their types.
            Assert.Equal("u1", At(important, "0.user.uid").GetString());
            Assert.Equal(JsonValueKind.Object, At(important, "0.customer").ValueKind);
            Assert.Equal(1, At(important, "0.orderedProducts.0.product.productMaterials.0.materialType.materialTypeId").GetInt32());
        }

        [Fact]
        public async Task GetOrdersByUserListsTheirOrdersNewestFirst()
        {
            // No other test uses u2, so the route must return exactly these two orders, the later
            // one first.
            var first = Id(await Create(uid: "u2"));
            var second = Id(await Create(uid: "u2"));
            var orders = await Json(http.GetAsync("Order/GetOrdersByUser/u2"));
            Assert.Equal(new[] { second, first }, Ids(orders));
            Assert.Equal(1, At(orders, "0.orderedProducts.0.product.productId").GetInt32());
        }

        [Theory]
        [InlineData("UpdateReceipt", "receipt")]
        [InlineData("UpdatePxCode", "pxCode")]
        public async Task UpdateStoresTheGivenString(string route, string field)
        {
            var id = Id(await Create());
            // PutAsJsonAsync sends the string as a JSON string literal, so both routes take the
            // new value as the whole body.
            await Json(http.PutAsJsonAsync($"Order/{route}/{id}", "R-7"));
            Assert.Equal("R-7", At(await Order(id), field).GetString());
        }

        [Fact]
        public async Task UpdateOrderedProductStatusStoresIt()
        {
            var order = await Create();
            // Interpolating a JsonElement number writes its raw text, so ordered product 17 gives
            // UpdateOrderedProductStatus/17/5; PutAsync sends no body.
            await Json(http.PutAsync($"Order/UpdateOrderedProductStatus/{At(order, "orderedProducts.0.orderedProductId")}/5", null));
            Assert.Equal(5, At(await Order(Id(order)), "orderedProducts.0.status").GetInt32());
        }

        [Fact]
        public async Task UpdateOrderStatusKeepsDateAndPxCodeWhenNotGiven()
        {
            var id = Id(await Create());
            // The second update sends only a status; the checks below require the date and pxCode
            // from the first update to survive.
            await Json(http.PutAsJsonAsync("Order/UpdateOrderStatus", new { orderId = id, status = "Poslato", statusChangedDate = new DateTime(2026, 1, 2), pxCode = "PX-9" }));
            await Json(http.PutAsJsonAsync("Order/UpdateOrderStatus", new { orderId = id, status = "Gotovo" }));
            var order = await Order(id);
            Assert.Equal("Gotovo", At(order, "status").GetString());
            Assert.Equal(new DateTime(2026, 1, 2), At(order, "statusChangedDate").GetDateTime());
            Assert.Equal("PX-9", At(order, "pxCode").GetString());
        }

        [Fact]
        public async Task UpdateOrderReplacesTheOrderUnderItsId()
        {
            var id = Id(await Create());
            await Json(http.PutAsJsonAsync($"Order/UpdateOrder/{id}", new { important = true, orderedProducts = new[] { new { productId = 1 } } }));
            var order = await Order(id);
            Assert.True(At(order, "important").GetBoolean());
            // Fields missing from the body are not kept: the status CreateOrder set becomes null
            // and two products become one, so the route replaces rather than merges.
            Assert.Equal(JsonValueKind.Null, At(order, "status").ValueKind);
            Assert.Equal(1, At(order, "orderedProducts").GetArrayLength());

            // A replacement that cannot be stored, here for a user with no row, leaves the order as it was.
            var failed = await http.PutAsJsonAsync($"Order/UpdateOrder/{id}", new { uid = "nobody", orderedProducts = new[] { new { productId = 1 } } });
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
            Assert.True(At(await Order(id), "important").GetBoolean());
        }

        [Fact]
        public async Task DeleteOrderRemovesItWithItsOrderedProducts()
        {
            var id = Id(await Create());
            await Json(http.DeleteAsync($"Order/DeleteOrder/{id}"));
            // Its ordered products reference it, so it can go only with them.
            Assert.Equal(JsonValueKind.Undefined, (await Order(id)).ValueKind);
        }

        [Fact]
        public async Task GetPlacesMatchesTheStartOfNamesInAnyCase()
        {
            (await http.PostAsJsonAsync("Order/setcities", new[] { new { name = "Beograd" }, new { name = "Bor" }, new { name = "Novi Sad" } })).EnsureSuccessStatusCode();
            // Sorted so the checks do not depend on the order the route returns names in.
            async Task<IEnumerable<string>> Names(string query) =>
                (await Json(http.GetAsync($"Order/getPlaces?query={query}"))).EnumerateArray().Select(p => At(p, "name").GetString()).Order();
            // Matching is by prefix in any case: "b" finds both B names, and "Sad" finds nothing
            // even though it occurs inside "Novi Sad".
            Assert.Equal(new[] { "Beograd", "Bor" }, await Names("b"));
            Assert.Equal(new[] { "Novi Sad" }, await Names("NOVI"));
            Assert.Empty(await Names("Sad"));
        }

        [Fact]
        public async Task GetStreetsKeepsToTheGivenPlace()
        {
            (await http.PostAsJsonAsync("Order/setstreets", new[] { new { name = "Bulevar", placeId = 7 }, new { name = "Bulevar", placeId = 8 }, new { name = "Kralja Petra", placeId = 7 } })).EnsureSuccessStatusCode();
            // Both Bulevar rows start with "bu", but only the one with placeId 7 may come back.
            var streets = await Json(http.GetAsync("Order/getStreets?query=bu&placeId=7"));
            Assert.Equal("Bulevar", At(Assert.Single(streets.EnumerateArray()), "name").GetString());
        }

        [Fact]
        public async Task SendOrderReachesConnectedClients()
        {
            // ResponseHeadersRead completes the task on the headers alone and leaves the body to
            // be read as a stream.
            var feed = http.GetAsync("Order/connect", HttpCompletionOption.ResponseHeadersRead);
            // The feed sends its headers with its first message: post until that reaches the client.
            for (var i = 0; i < 50 && !feed.IsCompleted; i++)
            {
                // Each post may queue another message; only the first line is read, so extra
                // messages do no harm.
                await http.PostAsJsonAsync("Order/sendOrder", new { orderId = 42, orderedProducts = new[] { new { productId = 1 } } });
                await Task.WhenAny(feed, Task.Delay(100));
            }
            using var response = await feed.WaitAsync(TimeSpan.FromSeconds(5));
            // A server-sent event line: "data: " followed by the order as JSON.
            var line = await new StreamReader(await response.Content.ReadAsStreamAsync()).ReadLineAsync();
            Assert.StartsWith("data: ", line);
            var order = JsonDocument.Parse(line["data: ".Length..]).RootElement;
            // The feed writes property names in PascalCase, unlike the camelCase the other routes
            // answer with.
            Assert.Equal(42, At(order, "OrderId").GetInt32());
            Assert.Equal(1, At(order, "OrderedProducts.0.ProductId").GetInt32());
        }

        [Fact]
        public async Task InvalidInputAnswers400AndAnUnknownOrder404()
        {
            // An order without products is refused with this text; the empty city and street lists
            // below are refused too.
            var noProducts = await http.PostAsJsonAsync("Order/CreateOrder", new { orderedProducts = Array.Empty<object>() });
            Assert.Equal("Podaci nisu validni", await noProducts.Content.ReadAsStringAsync());
            foreach (var response in new[] { noProducts, await http.PostAsJsonAsync("Order/setcities", Array.Empty<object>()),
                await http.PostAsJsonAsync("Order/setstreets", Array.Empty<object>()) })
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // No test creates anywhere near this many orders, so id 999999 is expected to be
            // unknown.
            Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsJsonAsync("Order/UpdateReceipt/999999", "R")).StatusCode);
        }
    }
}
