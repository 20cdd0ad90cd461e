/*
 * Routes is 0 and Vehicles 1 here, unlike CryptoMode's 1 and 2.
 */
namespace VelviNex.Shared.Packages;

public enum ContentKind
{
    Routes = 0,
    Vehicles = 1
}
