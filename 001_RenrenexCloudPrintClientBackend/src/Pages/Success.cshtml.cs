/*
 * Page model for the sign-in success page; its OnGet is empty, so the page takes no data from it.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Renrenex.CloudPrint.Client.Backend.Pages;

public class SuccessModel : PageModel
{
    public void OnGet()
    {
    }
}
