/*
 * Names where data came from: the API, the website, a cache, or none.
 */
namespace BraviVio.Core.Models;

public enum DataSourceKind {
    None,
    Api,
    Website,
    Cache,
}
