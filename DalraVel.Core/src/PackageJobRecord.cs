using Microsoft.Data.Sqlite;

namespace DalraVel.Core
{
}
