#!/bin/sh
# Stand-in for the update's installer (setup program), an outside program: prints the arguments it
# got and the folder it runs in, then exits with the code in INSTALLER_EXIT (0 when unset).
echo "installer: $* in $(pwd -P)"
exit "${INSTALLER_EXIT:-0}"
