/*
 * Supplies fixed identity values for a driver through IDriverInformation, with every property
 * returning a constant.
 */
using System;
using Brimeto.Ssi;

namespace DriverMetadata
{
    internal class DriverInformation : IDriverInformation
    {
        /// <summary>
        /// Each read parses the same string again, so every call yields an equal Guid.
        /// </summary>
        public Guid UniqueId => new Guid("B2F617B8-1C82-441D-BC5D-8B82344B66E4");
        public String DisplayName => "Brimeto Controller GPS";
        public String Version => "2021.0.96.22908";
        public String Copyright => "Copyright (c) 2020, Brimeto Inc.";
        public String LicenseName => "AndroidInternalGPS";
    }

}
