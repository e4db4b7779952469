/*
 * Five main sections; the default, zero value maps to Home.
 */
namespace DraneLix.ViewModels;

public enum MainSection
{
    Home,
    Servers,
    Mods,
    Settings,
    Faq
}
