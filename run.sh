#!/usr/bin/env bash
# Starts the loader: DWJobs.DataSourceLoader [environment] [job] [key=value ...]
# Builds the solution, and first starts the SQL Server stand-in (stubs/StagingServer, data in ./data)
# on 127.0.0.1:1433 where nothing listens there yet; it keeps running after the loader ends.
cd "$(dirname "$0")"
dotnet build DWJobs.sln -nologo -v q > /dev/null || { echo "build failed: dotnet build DWJobs.sln" >&2; exit 1; }
if ! (exec 3<> /dev/tcp/127.0.0.1/1433) 2> /dev/null; then
    mkdir -p data
    nohup dotnet stubs/StagingServer/bin/Debug/net10.0/StagingServer.dll 1433 data > data/server.log 2>&1 &
    for i in $(seq 50); do (exec 3<> /dev/tcp/127.0.0.1/1433) 2> /dev/null && break; sleep 0.2; done
fi
dotnet DWJobs.DataSourceLoader/bin/Debug/net10.0/DWJobs.DataSourceLoader.dll "$@"
