#!/bin/sh
echo Start >> steps.log
