#!/bin/sh
# Stand-in for the dev tools' setup script setting.bat: records the argument it got and the
# folder it ran in, a line in setting.log beside it.
echo "$1 $(pwd)" >> "$(dirname "$0")/setting.log"
