return function (element) { return element.href || ""; };
