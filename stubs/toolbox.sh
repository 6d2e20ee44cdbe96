#!/bin/sh
# Stand-in for the toolbox, the outside desktop tool that the helper restarts: prints the argument
# it was started with.
echo "toolbox: $*"
