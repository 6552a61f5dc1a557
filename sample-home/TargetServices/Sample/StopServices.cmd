#!/bin/sh
echo StopServices >> steps.log
