return [element];
