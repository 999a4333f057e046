/*
 * Answers GET requests at the application root with status 200 and a fixed message string.
 */
using Microsoft.AspNetCore.Mvc;

namespace belmelin.Controllers
{
    [Route("")]
    public class DefaultController : ControllerBase
    {
        [HttpGet("")]
        public IActionResult Get()
        {
            return Ok("Ovo je podrazumevana ruta. DorteTia API");
        }
    }
}
