/*
 * Appends the FAQ and pricing fragment anchors to one site root, after trimming any trailing
 * slash.
 */
namespace Pelbezo.App.ViewModels.Main {
    public static class ProductLinks {
        public static string Help => "https://www.website.example".TrimEnd('/') + "/#faq";
        public static string Buy => "https://www.website.example".TrimEnd('/') + "/#pricing";
    }
}
