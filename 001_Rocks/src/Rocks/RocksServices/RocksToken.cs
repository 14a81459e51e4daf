/*
 * Declares RocksToken, an internal class with no members or behavior.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Rocks.RocksServices;

internal class RocksToken
{
}
