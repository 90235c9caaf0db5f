/*
 * The signed-in account, built from the site's user object.
 */
namespace FenvaRa.Native;

internal record AccountUser(string Username);
