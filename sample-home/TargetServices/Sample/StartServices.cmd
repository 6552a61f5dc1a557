#!/bin/sh
echo StartServices >> steps.log
