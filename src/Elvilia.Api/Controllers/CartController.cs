/*
 * Lets a customer read and edit their cart, with each action forwarding the caller id from
 * GetUserId to ICartService. Reads and item changes return the resulting cart, while the two
 * deletes return 204 with no body.
 */
using Elvilia.Application.Cart;
using Elvilia.Application.Cart.DTOs;
using Elvilia.Application.Cart.Requests;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Elvilia.Api.Controllers;

/// <summary>
/// Every action needs the customer role, so a token with only the professional role gets 403.
/// </summary>
[ApiController]
[Route("cart")]
[Authorize(Roles = "customer")]
public class CartController : ControllerBase
{
    private readonly ICartService _service;

    public CartController(ICartService service)
    {
        _service = service;
    }

    [HttpGet]
    public async Task<ActionResult<CartDto>> Get([FromQuery] string? locale, CancellationToken ct)
    {
        // The ! only quiets the compiler, so a request without a locale query still passes null to
        // the service.
        return Ok(await _service.GetAsync(GetUserId(), locale!, ct));
    }

    [HttpPost("items")]
    public async Task<ActionResult<CartDto>> AddItem([FromBody] AddCartItemRequest request, [FromQuery] string? locale, CancellationToken ct)
    {
        return Ok(await _service.AddItemAsync(GetUserId(), request, locale!, ct));
    }

    [HttpPut("items/{itemId:long}")]
    public async Task<ActionResult<CartDto>> UpdateItem(long itemId, [FromBody] UpdateCartItemRequest request, [FromQuery] string? locale, CancellationToken ct)
    {
        return Ok(await _service.UpdateItemAsync(GetUserId(), itemId, request, locale!, ct));
    }

    [HttpDelete("items/{itemId:long}")]
    public async Task<IActionResult> RemoveItem(long itemId, CancellationToken ct)
    {
        await _service.RemoveItemAsync(GetUserId(), itemId, ct);
        return NoContent();
    }

    [HttpDelete]
    public async Task<IActionResult> Clear(CancellationToken ct)
    {
        await _service.ClearAsync(GetUserId(), ct);
        return NoContent();
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the sub claim is missing or not a Guid. The
    /// middleware in Program answers that with 403 and the message.
    /// </summary>
    private Guid GetUserId()
    {
        var idClaim = User.FindFirst("sub")?.Value;
        if (Guid.TryParse(idClaim, out var userId)) return userId;
        throw new UnauthorizedAccessException("Usuario no valido.");
    }
}
