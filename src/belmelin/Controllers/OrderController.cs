/*
 * Serves HTTP endpoints for orders, their ordered products, place and street lookups, and a
 * server-sent events channel, all backed by an EF Core context. Reads load related data eagerly
 * through Include chains and optionally page with Skip/Take; updates load one entity, change
 * fields and save. Connect keeps a request open and registers its response writer in a static
 * list; Broadcast serializes a payload and writes it to a snapshot of that list. Most actions turn
 * any exception into a 400 response carrying the exception message.
 */
using fenvavo_serve_dotnet.Models;
using belmelin.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

[ApiController]
[Route("[controller]")]
public class OrderController : ControllerBase
{
    /// <summary>
    /// Set from the constructor argument; every action below reads and saves through this one
    /// context.
    /// </summary>
    public DorteTiaDbContext _context { get; set; }
    public OrderController(DorteTiaDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Static so it outlives the per-request controller instance and is shared by every Connect and
    /// Broadcast call; each access takes lock(_clients).
    /// </summary>
    private static readonly List<StreamWriter> _clients = new();
    /// <summary>
    /// Allows one write at a time, so concurrent Broadcast calls cannot interleave their frames on
    /// the same response stream.
    /// </summary>
    private static readonly SemaphoreSlim _sendLock = new(1, 1);

    [HttpGet]
    [Route("GetOrders/{skip}/{take}")]
    public async Task<IActionResult> GetOrders(int skip, int take)
    {
        try
        {
            // Ordering by CreatedDate before Skip/Take makes pages follow creation order, e.g.
            // skip=20, take=10 returns the 21st to 30th oldest orders.
            var orders = await _context.Orders
            .Include(o => o.OrderedProducts)
                .ThenInclude(e => e.ProductMaterial)
                .ThenInclude(e => e.MaterialType)
            .OrderBy(o => o.CreatedDate)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

            return Ok(orders);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPut]
    [Route("UpdateReceipt/{orderId}")]
    public async Task<IActionResult> UpdateReceipt(int orderId, [FromBody] string receipt)
    {
        try
        {
            // The receipt arrives as a JSON string body, so clients send a quoted string literal
            // rather than raw text.
            var order = await _context.Orders.FirstOrDefaultAsync(o => o.OrderId == orderId);
            if (order == null) return NotFound();

            order.Receipt = receipt;
            await _context.SaveChangesAsync();

            return Ok(order);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPut]
    [Route("UpdatePxCode/{orderId}")]
    public async Task<IActionResult> UpdatePxCode(int orderId, [FromBody] string pxCode)
    {
        try
        {
            var order = await _context.Orders.FirstOrDefaultAsync(o => o.OrderId == orderId);
            if (order == null) return NotFound();

            order.PxCode = pxCode;
            await _context.SaveChangesAsync();

            return Ok(order);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPost]
    [Route("GetOrdersFiltered/{skip}/{take}")]
    public async Task<IActionResult> GetOrdersFiltered([FromBody] FiltersModel filters, int skip = 0, int take = 999)
    {
        try
        {
            // Only orders whose OrderId exceeds the fixed threshold are considered; the filters
            // below narrow this query further before it runs.
            var query = _context.Orders
                .Include(o => o.OrderedProducts)
                    .ThenInclude(op => op.Product)
                        .ThenInclude(e => e.ProductMaterials)
                            .ThenInclude(e => e.MaterialType)

                .Include(o => o.Customer)
                .Include(o => o.User).Where(o => o.OrderId > 2492)
                .OrderByDescending(o => o.CreatedDate)

                .AsQueryable();

            // Apply filtering
            if (filters.statuses != null) query = query.Where(o => o.Status != null && filters.statuses.Contains(o.Status));
            // A null statuses list skips that filter, an empty list matches nothing, and orders
            // with a null Status are excluded whenever it applies; important is only compared when
            // it has a value.
            if (filters.important.HasValue) query = query.Where(o => o.Important == filters.important);

            // Apply sorting and pagination
            var orders = await query
                .OrderByDescending(o => o.CreatedDate)
                .Skip(skip)
                .Take(take)
                .ToListAsync();

            return Ok(orders);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpGet]
    [Route("GetOrdersByUser/{uid}")]
    public async Task<IActionResult> GetOrdersByUser(string uid)
    {
        try
        {
            // OrderedProducts is included along two paths; both are loaded, so each ordered
            // product carries its ProductMaterial with MaterialType and its Product. Results are
            // newest first and unpaged.
            var orders = await _context.Orders
            .Include(o => o.OrderedProducts)
                .ThenInclude(e => e.ProductMaterial)
                .ThenInclude(e => e.MaterialType)
            .Include(o => o.OrderedProducts)
                .ThenInclude(op => op.Product)
            .Include(o => o.Customer)
            .Where(o => o.Uid == uid)
            .OrderByDescending(o => o.CreatedDate)
            .ToListAsync();

            return Ok(orders);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPut]
    [Route("UpdateOrderedProductStatus/{orderedProductId}/{status}")]
    public async Task<IActionResult> UpdateOrderedProductStatus(int orderedProductId, int status)
    {
        try
        {
            var orderedProduct = await _context.OrderedProducts.FirstOrDefaultAsync(op => op.OrderedProductId == orderedProductId);
            if (orderedProduct == null) return NotFound();

            // The new status comes straight from the route as an int with no range check.
            orderedProduct.Status = status;

            await _context.SaveChangesAsync();

            return Ok(orderedProduct);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPut]
    [Route("UpdateOrderStatus")]
    public async Task<IActionResult> UpdateOrderStatus([FromBody] UpdateOrderModel data)
    {
        try
        {
            var order = await _context.Orders.FirstOrDefaultAsync(o => o.OrderId == data.OrderId);
            if (order == null) return NotFound();

            // Status is always overwritten, even with null, while StatusChangedDate and PxCode
            // keep their stored values when the body omits them; a body with a null pxCode leaves
            // the existing code.
            order.Status = data.Status;
            order.StatusChangedDate = data.StatusChangedDate.HasValue ? data.StatusChangedDate : order.StatusChangedDate;
            order.PxCode = data.pxCode != null ? data.pxCode : order.PxCode;
               
            await _context.SaveChangesAsync();

            return Ok(order);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPut]
    [Route("UpdateOrder/{orderId}")]
    public async Task<IActionResult> UpdateOrder(int orderId, [FromBody] Order order)
    {
        try
        {
            var oldOrder = await _context.Orders.FirstOrDefaultAsync(o => o.OrderId == orderId);
            if (oldOrder == null) return NotFound();

            // Delete and reinsert share one transaction; if the insert throws, CommitAsync is
            // never reached and disposing the transaction discards the delete.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            _context.Orders.Remove(oldOrder);
            await _context.SaveChangesAsync();

            // The route id overrides whatever id the body carried, so the replacement keeps the
            // old key.
            order.OrderId = orderId;

            await _context.Orders.AddAsync(order);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            return Ok(order);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }


    [HttpDelete]
    [Route("DeleteOrder/{orderId}")]
    public async Task<IActionResult> DeleteOrder(int orderId)
    {
        try
        {
            var order = await _context.Orders
                                .FirstOrDefaultAsync(o => o.OrderId == orderId);
            if (order == null) return NotFound();

            _context.Orders.Remove(order);
            await _context.SaveChangesAsync();

            return Ok(order);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpPost]
    [Route("CreateOrder")]
    public async Task<IActionResult> CreateOrder([FromBody] Order order)
    {

        // Requests without an order or without at least one ordered product are rejected before
        // any database work.
        if (order == null || 
            order.OrderedProducts == null ||
            order.OrderedProducts.Count == 0)
        {
            return BadRequest("Podaci nisu validni");
        }

        // Creation time (server local time) and the initial status are set here, overriding any
        // values sent by the client.
        order.CreatedDate = DateTime.Now;
        order.Status = "Za izradu";

        foreach (var op in order.OrderedProducts)
        {
           // Each product is looked up synchronously by id and is null when none matches; setting
           // op.Order links the child to the new order, so it is inserted with it.
           op.Product = _context.Products.FirstOrDefault(p => p.ProductId== op.ProductId);
           op.Order = order;
        }


        // This action has no try/catch, so save failures propagate to the ASP.NET Core pipeline
        // instead of becoming a 400.
        await _context.Orders.AddAsync(order); 
        await _context.SaveChangesAsync();
        return Ok(order);
    }

    [HttpPost]
    [Route("setcities")]
    public async Task<IActionResult> SetCities([FromBody] List<Place> gradovi)
    {
        if (gradovi == null || gradovi.Count == 0)
        {
            return BadRequest("Lista gradova je prazna.");
        }

        // Entries are inserted as given, with no duplicate check.
        await _context.Places.AddRangeAsync(gradovi);
        await _context.SaveChangesAsync();
        return Ok("Gradovi su uspešno dodati.");
    }

    [HttpPost]
    [Route("setstreets")]
    public async Task<IActionResult> SetStreets([FromBody] List<Street> ulice)
    {
        if (ulice == null || ulice.Count == 0)
        {
            return BadRequest("Lista gradova je prazna.");
        }

        // Same flow as SetCities, including the same response messages.
        await _context.Streets.AddRangeAsync(ulice);
        await _context.SaveChangesAsync();
        return Ok("Gradovi su uspešno dodati.");
    }

    [HttpGet]
    [Route("getPlaces")]
    public async Task<IActionResult> GetPlaces(string query)
    {
        try
        {
            // ILike performs a case-insensitive LIKE, and appending % gives a prefix match, e.g.
            // "ab" matches "Abc"; a null query formats to "%" and matches every place, and any %
            // or _ in the query act as wildcards.
            var places = await _context.Places.Where(p => EF.Functions.ILike(p.Name, string.Format("{0}%", query))).ToListAsync();
            return Ok(places);
        }
        catch(Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpGet]
    [Route("getStreets")]
    public async Task<IActionResult> GetStreets(string query, int placeId)
    {
        try
        {
            // Same prefix match as GetPlaces, limited to streets of the given place.
            var streets = await _context.Streets.Where(s => EF.Functions.ILike(s.Name, string.Format("{0}%", query)) && s.PlaceId == placeId).ToListAsync();
            return Ok(streets);
        }
        catch(Exception e)
        {
            return BadRequest(e.Message);
        }
    }

    [HttpGet]
    [Route("connect")]
    public async Task Connect()
    {
        Console.WriteLine("Connected");
        Response.Headers.Add("Content-Type", "text/event-stream");
        Response.Headers.Add("Cache-Control", "no-cache");
        Response.Headers.Add("Connection", "keep-alive");

        // The writer wraps this response body and is what Broadcast writes to.
        var writer = new StreamWriter(Response.Body);
        // Registered before waiting, so any broadcast from now on reaches this client.
        lock (_clients) _clients.Add(writer);

        try
        {
            // The delay ends only when the client disconnects, by throwing a cancellation
            // exception; the finally block still runs and unregisters the writer.
            await Task.Delay(-1, HttpContext.RequestAborted); // Wait indefinitely for disconnection
        }
        finally
        {
            lock (_clients) _clients.Remove(writer);
        }
    }


    [HttpPost]
    [Route("sendOrder")]
    public async Task<IActionResult> Broadcast([FromBody] OrderForReceipt order)
    {
        try
        {
            // An SSE event is a "data:" line ended by a blank line; the serializer emits compact
            // single-line JSON, so one data line holds the whole payload.
            var message = $"data: {JsonSerializer.Serialize(order)}\n\n";

            StreamWriter[] clients;
            // Copying under the lock lets the awaited writes run without holding it, while Connect
            // adds or removes clients concurrently.
            lock (_clients) clients = _clients.ToArray();

            foreach (var client in clients)
            {
                await _sendLock.WaitAsync();
                try
                {
                    // Flushing pushes the event to the client immediately rather than leaving it
                    // in the writer's buffer.
                    await client.WriteAsync(message);
                    await client.FlushAsync();
                }
                catch
                {
                    // Ignore broken connections
                }
                finally
                {
                    // A failed client is skipped so the others still receive the event; its writer
                    // stays in the list until its own Connect call removes it.
                    _sendLock.Release();
                }
            }

            return Ok();
        }
        catch(Exception e)
        {
            return BadRequest(e.Message);
        }
    }
}
