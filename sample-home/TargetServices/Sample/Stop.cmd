#!/bin/sh
echo Stop >> steps.log
