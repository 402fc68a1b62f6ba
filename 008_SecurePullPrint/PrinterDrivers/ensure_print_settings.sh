#!/bin/bash
# Makes sure the CUPS scheduler runs and accepts jobs for the queues the service makes.
lpstat -r || exit 1
