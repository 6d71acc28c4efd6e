#!/bin/bash
# Lab start command (README: sudo bash stubs/start.sh [--auto 60 --out DIR]): runs the program in the lab.
exec bash "$(dirname "$0")/lab.sh" run "$@"
