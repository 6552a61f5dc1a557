#!/bin/sh
echo Initialization >> steps.log
