#!/bin/sh
# Starts the tool that lies beside this script with the arguments it was given.
exec dotnet "$(dirname "$0")/InspectCode.dll" "$@"
