#!/bin/sh
echo Termination >> steps.log
