/*
 * Holds one migration step as either a synchronous action or an async function. Each constructor
 * sets only one of them, leaving the other null, so a runner must check which one is set.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;

namespace PrisaRo.Data
{
    public class MigrationStep
    {
        public Action MigrationAction { get; private set; }
        public Func<Task> MigrationAsyncFunction { get; private set; }

        public MigrationStep(Action migrationAction)
        {
            MigrationAction = migrationAction;
        }

        public MigrationStep(Func<Task> migrationAsyncFunction)
        {
            MigrationAsyncFunction = migrationAsyncFunction;
        }
    }
}
