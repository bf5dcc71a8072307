/*
 * Page model for the signed-out page; its OnGet is empty, so the page takes no data from it.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Renrenex.CloudPrint.Client.Backend.Pages;

public class LoggedOutModel : PageModel
{
    public void OnGet()
    {
    }
}
