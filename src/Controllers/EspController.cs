/*
 * Serves an anonymous GET endpoint that a board calls to learn the on/off state of its GPIO pins.
 * Each call checks the board id against Roles, creates or refreshes a BoardDevice row with the
 * caller's IP and local time, then reads RoleOutputs for that id. The reply maps pin numbers as
 * strings to 1 or 0, and every pin is 0 when the license service reports no active license or
 * trial.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using ESP32_Controller.Services;

namespace ESP32_Controller.Controllers
{
    [ApiController]
    [Route("api/esp")]
    [AllowAnonymous]
    public class EspController : ControllerBase
    {
        private readonly AppDbContext _context;
        private readonly ILogger<EspController> _logger;
        private readonly ILicenseService _licenseService;

        public EspController(AppDbContext context, ILogger<EspController> logger, ILicenseService licenseService)
        {
            _context = context;
            _logger = logger;
            _licenseService = licenseService;
        }

        [HttpGet("outputs")]
        public async Task<IActionResult> GetOutputs(int board)
        {
            // Zero and negative ids are rejected before any database access.
            if (board <= 0)
            {
                return BadRequest("Invalid board id.");
            }

            var now = DateTime.Now;
            var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString();

            var role = await _context.Roles.FirstOrDefaultAsync(r => r.RoleId == board);
            // An unknown board gets an empty object rather than an error, and no device row is
            // created for it.
            if (role == null)
            {
                return Ok(new Dictionary<string, int>());
            }

            var device = await _context.BoardDevices.FirstOrDefaultAsync(b => b.RoleId == board);
            if (device == null)
            {
                // New rows start with IsOnline false, and this method never changes it.
                device = new BoardDevice
                {
                    RoleId = board,
                    DeviceName = $"Board {board}",
                    IpAddress = ipAddress,
                    CreatedAt = now,
                    LastSeen = now,
                    IsOnline = false
                };
                _context.BoardDevices.Add(device);
                _logger.LogInformation("Created new board record for RoleId {RoleId}. IP: {IpAddress}", board, ipAddress);
            }
            else
            {

                device.IpAddress = ipAddress;
                device.LastSeen = now;
            }

            // Saving before the outputs query records the visit even when the reply ends up empty
            // or all off.
            await _context.SaveChangesAsync();

            var outputs = await _context.RoleOutputs.Where(o => o.RoleId == board).ToListAsync();
            if (outputs.Count == 0)
            {
                return Ok(new Dictionary<string, int>());
            }

            var result = new Dictionary<string, int>();

            var isLicensed = await _licenseService.IsLicensedOrTrialActiveAsync();
            if (!isLicensed)
            {
                foreach (var output in outputs)
                {
                    // Pins 2 and 4 give {"2":0,"4":0} whatever their Status; if two rows share a
                    // pin, the later row overwrites the earlier one.
                    result[output.GpioPin.ToString()] = 0;
                }
                _logger.LogWarning(" The board {BoardId} requested outputs, but the license/trial is inactive. Returning all outputs OFF.", board);

                return Ok(result);
            }

            foreach (var output in outputs)
            {
                // Pin 5 on and pin 18 off give {"5":1,"18":0}.
                result[output.GpioPin.ToString()] = output.Status ? 1 : 0;
            }

            return Ok(result);
        }
    }
}
