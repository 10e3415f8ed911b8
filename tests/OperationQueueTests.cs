/*
 * Checks the operation queues each driver builds through IDriverOperationQueue: the full flow, the
 * regions flow, the error for an empty region list, and the full flow under a BlankCheck job
 * process. Describe turns each step into its type followed by either its operation name or its
 * region list, so whole queues compare as string arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoSiuEFx32;
using DataIO.Viper.DriverInterface.Driver;
using Efr32Example;
using ViperExceptions;
using Xunit;

namespace Efr32Drivers.Tests
{
    public class OperationQueueTests
    {
        /// <summary>
        /// Bg refuses an empty region list with UnexpectedError, while Mg and Mg21 use
        /// NoRegionEnabled.
        /// </summary>
        [Theory]
        [InlineData(typeof(AlgoEfr32Bg), ErrorCodes.UnexpectedError)]
        [InlineData(typeof(AlgoEfr32Mg), ErrorCodes.NoRegionEnabled)]
        [InlineData(typeof(AlgoEfr32Mg21), ErrorCodes.NoRegionEnabled)]
        public void EachDriverQueuesTheFullAndTheRegionsFlow(Type driverType, ErrorCodes noRegionError)
        {
            var driver = ProgrammerHost.Join((AlgoEFx32)Activator.CreateInstance(driverType), new VhdlMB3_V03Api());
            var queues = (IDriverOperationQueue)driver;

            // The full flow runs the ID check and the chip erase, then one StartRegion and
            // EndRegion pair for each enabled region, in the order given.
            Assert.Equal(new[] { "RunVerb ID Check", "Erase Chip Erase", "StartRegion 0", "EndRegion 0", "StartRegion 1", "EndRegion 1" },
                Describe(queues.ConstructOperationQueue(ExecutionFlowType.TypeFullFlow, new[] { 0, 1 })));
            // The regions flow keeps the ID check but hands all enabled regions to a single step.
            Assert.Equal(new[] { "RunVerb ID Check", "AllEnabledRegions 0,1" },
                Describe(queues.ConstructOperationQueue(ExecutionFlowType.TypeRegionsFlow, new[] { 0, 1 })));
            var error = Assert.Throws<ViperException>(() => queues.ConstructOperationQueue(ExecutionFlowType.TypeRegionsFlow, new int[0]));
            Assert.Equal(noRegionError, error.ErrorCode);

            // JobProcessEnum stays set on the driver, and with BlankCheck the full flow keeps the
            // erase but leaves out every StartRegion step.
            driver.JobProcessEnum = JobProcessRegion.BlankCheck;
            Assert.Equal(new[] { "RunVerb ID Check", "Erase Chip Erase", "EndRegion 0", "EndRegion 1" },
                Describe(queues.ConstructOperationQueue(ExecutionFlowType.TypeFullFlow, new[] { 0, 1 })));
        }

        private static string[] Describe(Queue<DriverOperation> queue)
        {
            // Region steps have no operation, so the null check falls through to their region
            // indices joined with commas, as in AllEnabledRegions 0,1.
            return queue.Select(step => $"{step.Type} {step.Operation?.Name ?? string.Join(",", step.Regions)}").ToArray();
        }
    }
}
